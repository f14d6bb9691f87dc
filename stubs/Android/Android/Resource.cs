// Stand-in for Android.Resource (Mono.Android): the platform ids the app and the stand-in use.
namespace Android
{
    public sealed class Resource
    {
        public sealed class Id
        {
            public const int Home = 16908332, Content = 16908290, Button1 = 16908313, Button2 = 16908314, Text1 = 16908308, Title = 16908310;
        }
        public sealed class Attribute { }
    }
}
