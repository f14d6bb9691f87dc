[assembly: Android.Runtime.ResourceDesigner("MelbeMex.Transport.Mobile.Swift.Resource", IsApplication = true)]
