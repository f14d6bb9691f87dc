/*
 * Gives the package name of the app used for map navigation, taken from the current profile's
 * override or a fixed default.
 */
using MelbeMex.Sys.Services;
namespace MelbeMex.Transport.Mobile.Logistics.Services.Models {
    public class MapsModel : BaseModel, IMapsModel {
        public string NavigationMapPackage {
            get {
                try {
                    return ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).GetOverrideString("MapViewerPackageName", "com.google.android.apps.maps");
                } catch {
                    return "com.google.android.apps.maps";
                }
            }
        }
    }
}
