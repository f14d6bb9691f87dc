// Stand-in for Android.Resource (Mono.Android): the platform ids the app and the stand-in use.
namespace Android
{
    public sealed class Resource
    {
        public sealed class Id
        {
            public const int Home = 16908332, Content = 16908290, Button1 = 16908313, Button2 = 16908314, Button3 = 16908315,
                Text1 = 16908308, Text2 = 16908309, Title = 16908310, Message = 16908299, List = 16908298, Empty = 16908292;
        }
        public sealed class Attribute { }
        public sealed class Layout { public const int SimpleListItem1 = 17367043; }
        public sealed class Style { }
        public sealed class Color { }
        public sealed class Drawable { }
    }
}
