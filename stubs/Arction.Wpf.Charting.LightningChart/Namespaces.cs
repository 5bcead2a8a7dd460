// Stand-in for Arction LightningChart namespaces the code imports without using a type from them.

namespace Arction.Licensing
{
    internal static class NamespaceMarker
    {
    }
}

namespace Arction.Wpf.Charting.Banding
{
    internal static class NamespaceMarker
    {
    }
}

namespace Arction.Wpf.Charting.ChartTools
{
    internal static class NamespaceMarker
    {
    }
}

namespace Arction.Wpf.Charting.DataCursor
{
    internal static class NamespaceMarker
    {
    }
}

namespace Arction.Wpf.Charting.Legends
{
    internal static class NamespaceMarker
    {
    }
}

namespace Arction.Wpf.Charting.LineMarkers
{
    internal static class NamespaceMarker
    {
    }
}

namespace Arction.Wpf.Charting.LineStyles
{
    internal static class NamespaceMarker
    {
    }
}

namespace Arction.Wpf.Charting.Markers
{
    internal static class NamespaceMarker
    {
    }
}

namespace Arction.Wpf.Charting.Numeric
{
    internal static class NamespaceMarker
    {
    }
}

namespace Arction.Wpf.Charting.Palettes
{
    internal static class NamespaceMarker
    {
    }
}

namespace Arction.Wpf.Charting.RectTools
{
    internal static class NamespaceMarker
    {
    }
}

namespace Arction.Wpf.Charting.Series3D
{
    internal static class NamespaceMarker
    {
    }
}

namespace Arction.Wpf.Charting.Utils
{
    internal static class NamespaceMarker
    {
    }
}

namespace Arction.Wpf.Charting.ViewPolar
{
    internal static class NamespaceMarker
    {
    }
}

namespace Arction.Wpf.Charting.Views
{
    internal static class NamespaceMarker
    {
    }
}

namespace Arction.Wpf.Charting.Views.View2D
{
    internal static class NamespaceMarker
    {
    }
}

namespace Arction.Wpf.Charting.Views.View3D
{
    internal static class NamespaceMarker
    {
    }
}

namespace Arction.Wpf.Charting.Views.ViewPolar
{
    internal static class NamespaceMarker
    {
    }
}
