namespace Altevan.LensField
{
        /// <summary>
        /// Item within a table of items pertaining to some table of lens settings.
        /// </summary>
        public interface ILensFieldTableItem
        {
            /// <summary>
            /// Gets or sets the uncalibrated zoom setting 
            /// </summary>
            double Zoom { get; set; }

            /// <summary>
            /// Gets or sets the uncalibrated iris setting 
            /// </summary>
            double Iris { get; set; }

            /// <summary>
            /// Gets or sets the uncalibrated focus setting 
            /// </summary>
            double Focus { get; set; }

        }
}
