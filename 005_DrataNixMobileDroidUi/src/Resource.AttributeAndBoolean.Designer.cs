#pragma warning disable 1591

namespace DrataNix.Mobile.Droid.Ui {
	
	
	/// <summary>
	///  Auto-generated class. Do not modify!
	///  All of the resource identifiers contained by this class are compile time constants.
	/// </summary>
	public partial class Resource {

		public partial class Attribute {
			
			static Attribute() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Attribute() {
			}
		}
		
		public class Boolean {
			
			// Aapt entry: bool/abc_action_bar_embed_tabs
			public const int abc_action_bar_embed_tabs = 2130968576;
			
			// Aapt entry: bool/abc_config_actionMenuItemAllCaps
			public const int abc_config_actionMenuItemAllCaps = 2130968577;
			
			// Aapt entry: bool/config_materialPreferenceIconSpaceReserved
			public const int config_materialPreferenceIconSpaceReserved = 2130968578;
			
			// Aapt entry: bool/is_tablet
			public const int is_tablet = 2130968579;
			
			// Aapt entry: bool/mtrl_btn_textappearance_all_caps
			public const int mtrl_btn_textappearance_all_caps = 2130968580;
			
			// Aapt entry: bool/should_use_black_statusbar_text
			public const int should_use_black_statusbar_text = 2130968581;
			
			static Boolean() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Boolean() {
			}
		}
	}
}
#pragma warning restore 1591
