// Stand-in for the host framework: namespaces that src/MessagesListControl.cs names in its
// using lines and uses nothing from. Empty namespaces exist only within one compilation, so
// src/ compiles this file itself.
namespace torneTec.EIF.Object { }
namespace torneTec.EIF.Document { }
namespace torneTec.EIF.Documents.ControlConfiguration { }
