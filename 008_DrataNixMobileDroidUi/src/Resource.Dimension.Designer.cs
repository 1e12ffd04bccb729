#pragma warning disable 1591

namespace DrataNix.Mobile.Droid.Ui
{
	public partial class Resource
	{
		public partial class Dimension
		{
			static Dimension()
			{
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}

			private Dimension()
			{
			}
		}
	}
}
