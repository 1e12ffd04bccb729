/*
 * Pairs an ordered list of coordinates with a hex colour string, forming one trip line for the
 * map.
 */
using System.Collections.Generic;

namespace DrataNix.Mobile.Ui.Model
{
	public class Polyline
	{
		public List<Coordinate> Coordinates { get; set; }
		public string ColorHexString { get; set; }
		
		public Polyline(List<Coordinate> coordinates, string colorHexString)
		{
			Coordinates = coordinates;
			ColorHexString = colorHexString;
		}
	}
}
