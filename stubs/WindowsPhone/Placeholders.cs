// Stand-in for the Windows Phone platform: namespaces the app only imports (one type each so the using compiles).
namespace Microsoft.Phone.Controls.Primitives
{
    public class PivotHeadersControl
    {
    }
}

namespace Microsoft.Phone.Info
{
    public static class DeviceExtendedProperties
    {
    }
}

namespace Microsoft.Phone.Reactive
{
    public static class Observable
    {
    }
}

namespace Coding4Fun.Phone.Controls.Data
{
    public static class PhoneHelper
    {
    }
}

namespace System.Windows.Resources
{
    public sealed class StreamResourceInfo
    {
    }
}

namespace System.Windows.Ink
{
    public sealed class Stroke
    {
    }
}

namespace System.Windows.Media.Media3D
{
    public struct Matrix3D
    {
    }
}

namespace System.Windows.Shapes
{
    public abstract class Shape : System.Windows.FrameworkElement
    {
    }
}
