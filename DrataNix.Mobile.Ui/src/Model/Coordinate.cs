/*
 * Holds one map point as a latitude and longitude pair, shared by markers, trip lines and map
 * panning.
 */
namespace DrataNix.Mobile.Ui.Model
{
	public class Coordinate
	{
		public double Latitude { get; set; }
		public double Longitude { get; set; }
		
		public Coordinate(double latitude, double longitude)
		{
			Latitude = latitude;
			Longitude = longitude;
		}
	}
}
