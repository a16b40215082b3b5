// Namespaces that only a `using` in the viewport files names; nothing in the product puts a type in them.
namespace MyOpenGL.Camera { }
namespace MyOpenGL.Helper { }
namespace OpenGLRenderer { }
namespace MyOpenGL.Structs { }
