/*
 * Holds one table entry's zoom, iris, focus and exposure settings plus a file name; each numeric
 * setting starts at -1.0 until assigned.
 */
namespace Altevan.LensField
{
	public class LensFieldAnalyzerItem : ILensFieldTableItem
	{
		public double Zoom
		{
			get;
			set;
		}

		public double Iris
		{
			get;
			set;
		}

		public double Focus
		{
			get;
			set;
		}

		public double ExposureTime
		{
			get;
			set;
		}

		public string Filename
		{
			get;
			set;
		}

		public LensFieldAnalyzerItem()
		{
			Zoom = -1.0;
			Focus = -1.0;
			Iris = -1.0;
			ExposureTime = -1.0;
		}
	}
}
