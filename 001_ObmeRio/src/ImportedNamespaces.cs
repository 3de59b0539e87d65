// The namespaces ObmeRio.Consts, ObmeRio.Repositories and ObmeRio.Service are imported by
// LvfPropertyAPI with no member of them used: one empty marker class each, so that the imports resolve.
namespace ObmeRio.Consts { internal static class NamespaceMarker { } }
namespace ObmeRio.Repositories { internal static class NamespaceMarker { } }
namespace ObmeRio.Service { internal static class NamespaceMarker { } }
