// Namespaces the tag controls import; their types are not used by the tags.
namespace ModuleInterface { }
namespace Quaretix.InShop.GlobalConstants { }
namespace Quaretix.InShop.Constants { }
namespace Quaretix.InShop.Modules.classes { }
namespace Quaretix.InShop.Misc.DataAccess { }
namespace Quaretix.InShop.Misc.UrlPath { }
