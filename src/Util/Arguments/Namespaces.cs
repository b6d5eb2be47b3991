// Namespaces that some files import while using none of their types.

namespace Galroza.Util.Arguments
{
}

namespace Galroza.Util.Abstractions
{
}

namespace Galroza.Util.Wpf.Common
{
}

namespace Galroza.Model.Json
{
}
