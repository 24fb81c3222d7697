/*
 * Holds a colour for each class a triangle can be drawn as: surface types, three debug culling
 * kinds and three shading states. Each public static Color field carries an ElementName attribute
 * with its display label.
 */
using System.Windows.Media;
using TypeLib.GraphEn.Items.Attributes;

namespace XView.MVVM
{
    /// <summary>
    /// The fields are public and not readonly, so any code can replace a colour at run time, and
    /// readers see the last value assigned.
    /// </summary>
    public static class TriangleColors
    {
        [ElementName("По умолчанию")]
        public static Color NoneColor = Colors.Red;
        [ElementName("Земля")]
        public static Color EarthColor = Colors.Brown;
        [ElementName("Вода")]
        public static Color WaterColor = Colors.Blue;
        [ElementName("Лес/Трава")]
        public static Color Grass_ForestColor = Colors.ForestGreen;
        [ElementName("Вспаханная пашня")]
        public static Color PlowedArableLandColor = Colors.DimGray;
        [ElementName("Асфальт")]
        public static Color AsphaltColor = Colors.DarkGray;
        [ElementName("Бетон")]
        public static Color ConcreteColor = Colors.LightGray;
        [ElementName("Снежная поверхность")]
        public static Color Snow_SurfaceColor = Colors.WhiteSmoke;
        [ElementName("Морская поверхность, волнение 3 балла")]
        public static Color Sea_Surface_3PColor = Colors.AliceBlue;
        [ElementName("Морская поверхность, волнение 4 балла")]
        public static Color Sea_Surface_4PColor = Colors.CadetBlue;
        [ElementName("Морская поверхность, волнение 5 баллов")]
        public static Color Sea_Surface_5PColor = Colors.DarkBlue;
        /// <summary>
        /// The three entries with English labels marked debug pair a colour with a culling kind
        /// rather than with a surface type.
        /// </summary>
        [ElementName("Frustum cull (debug)")]
        public static Color FrustrumCullColor = Colors.Violet;
        [ElementName("Normal cull (debug)")]
        public static Color NormalCullColor = Colors.Yellow;
        [ElementName("Raytrace cull (debug)")]
        public static Color RayTraceFailColor = Colors.Silver;
        [ElementName("Тень")]
        public static Color UMBRAColor = Colors.HotPink;
        [ElementName("Полутень")]
        public static Color PEUMBRAColor = Colors.DeepPink;
        [ElementName("Выключен")]
        public static Color DISABLEColor = Colors.LightPink;
    }
}
