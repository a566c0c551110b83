// Stand-in for the host platform's framework: namespaces that files import but take nothing from.
namespace Cloud.Cache { internal static class NamespaceMarker { } }
namespace Cloud.Domain { internal static class NamespaceMarker { } }
namespace Cloud.Domain.Entity { internal static class NamespaceMarker { } }
namespace Cloud.Domain.DataAccess.business { internal static class NamespaceMarker { } }
namespace Cloud.Domain.DataAccess.domain { internal static class NamespaceMarker { } }
namespace Cloud.Domain.BusinessLogic.businessinterface { internal static class NamespaceMarker { } }
namespace Cloud.Domain.BusinessLogic.domain { internal static class NamespaceMarker { } }
namespace Cloud.Domain.BusinessLogic.report.live { internal static class NamespaceMarker { } }
namespace Cloud.Domain.BusinessLogic.print { internal static class NamespaceMarker { } }
namespace Cloud.Public.DataAccess.util { internal static class NamespaceMarker { } }
namespace Cloud.Public.BusinessLogic { internal static class NamespaceMarker { } }
namespace Cloud.Public.BusinessLogic.util { internal static class NamespaceMarker { } }
namespace Cloud.Public.BusinessLogic.mainBill { internal static class NamespaceMarker { } }
namespace Cloud.Public.EntityExtend { internal static class NamespaceMarker { } }
namespace Cloud.Public.Interface { internal static class NamespaceMarker { } }
namespace Cloud.Public.Enums { internal static class NamespaceMarker { } }
namespace Cloud.Public.DataBuilder { internal static class NamespaceMarker { } }
