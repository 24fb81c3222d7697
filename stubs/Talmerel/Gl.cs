// Stand-in for Talmerel.OpenglLibrary.Gl: the OpenGL constants and calls XView uses, bound to the system library.
using System.Runtime.InteropServices;

namespace Talmerel.OpenglLibrary
{
    public static class Gl
    {
        private const string Library = "opengl32";

        public const uint GL_CURRENT_BIT = 0x00000001;
        public const uint GL_DEPTH_BUFFER_BIT = 0x00000100;
        public const uint GL_ENABLE_BIT = 0x00002000;
        public const uint GL_COLOR_BUFFER_BIT = 0x00004000;
        public const uint GL_LINES = 0x0001;
        public const uint GL_TRIANGLES = 0x0004;
        public const uint GL_CULL_FACE = 0x0B44;
        public const uint GL_LIGHTING = 0x0B50;

        [DllImport(Library)] public static extern void glPushAttrib(uint mask);
        [DllImport(Library)] public static extern void glPopAttrib();
        [DllImport(Library)] public static extern void glEnable(uint cap);
        [DllImport(Library)] public static extern void glDisable(uint cap);
        [DllImport(Library)] public static extern void glScaled(double x, double y, double z);
        [DllImport(Library)] public static extern void glLineWidth(float width);
        [DllImport(Library)] public static extern void glBegin(uint mode);
        [DllImport(Library)] public static extern void glEnd();
        [DllImport(Library)] public static extern void glColor3f(float red, float green, float blue);
        [DllImport(Library)] public static extern void glVertex3d(double x, double y, double z);
    }
}
