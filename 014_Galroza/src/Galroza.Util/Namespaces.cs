// Namespaces that some files import while using none of their types.

namespace Galroza.Util.Arguments
{
}

namespace Galroza.Util.Abstractions
{
}

namespace Galroza.Model.Json
{
}

namespace Galroza.Util.Extensions { }
namespace Galroza.Util.Wpf { }
namespace Galroza.Util.Wpf.Extensions { }
namespace Galroza.Util.Wpf.VisualTreeLinq { }
namespace Galroza.Util.Wpf.Common { }
namespace Galroza.Util.JsonSerialization { }
