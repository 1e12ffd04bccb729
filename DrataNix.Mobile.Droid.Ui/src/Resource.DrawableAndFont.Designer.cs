#pragma warning disable 1591

namespace DrataNix.Mobile.Droid.Ui {
	public partial class Resource {
		public partial class Drawable {
			
			static Drawable()
			{
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Drawable() {}
		}
		public class Font {
			
			// aapt resource value: 0x7f080000
			public const int sf_compact_rounded_regular = 2131230720;
			
			// aapt resource value: 0x7f080001
			public const int sf_compact_rounded_semibold = 2131230721;
			
			static Font()
			{
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Font() {}
		}
	}
}
#pragma warning restore 1591
