namespace Galroza.Services.ForceCell.HardwareTypes { }
namespace Galroza.Services.ForceCell.ExtensionMethods { }
