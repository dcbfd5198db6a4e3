/*
 * Holds COLLADA XML fragments as static strings for an exported document: an effect, a material, a
 * one-triangle geometry, an instance of that geometry and an extra element. The pieces refer to
 * each other by id: the instance binds material-lorderoNode, which points at effect-lorderoNode,
 * and instances geometry lorderoNode, so any id change must be made in every string that uses it.
 */
namespace RevitExporter
{
    class ColladaTemplates
    {
        /// <summary>
        /// The effect is fully transparent, and the extra LORDERO technique marks the surface
        /// invisible, so the node geometry does not render.
        /// </summary>
        public static string NodeMaterialEffect = "  <effect id=\"effect-lorderoNode\" name=\"Lordero Node Material\">\r\n\t\t<profile_COMMON>\r\n\t\t\t<technique sid=\"common\">\r\n                <phong>\r\n                    <ambient>\r\n                        <color> 0.1 0.1 0.1 1.0</color>\r\n\t\t\t\t\t</ambient>\r\n\t\t\t\t\t<diffuse>\r\n\t\t\t\t\t\t<color>1.0 1.0 1.0 1.0</color>\r\n\t\t\t\t\t</diffuse>\r\n\t\t\t\t\t<transparent opaque=\"RGB_ZERO\">\r\n                        <color> 0.01 0.01 0.01 0.01</color>\r\n\t\t\t\t\t</transparent>\r\n\t\t\t\t\t<transparency>\r\n\t\t\t\t\t\t<float>1</float>\r\n\t\t\t\t\t</transparency>\r\n\t\t\t\t</phong>\r\n\t\t\t</technique>\r\n\t\t</profile_COMMON>\r\n\t\t<extra>\r\n\t\t\t<technique profile=\"LORDERO\">\r\n                <surface_type>invisible</surface_type>\r\n            </technique>\r\n        </extra>\r\n    </effect>\r\n";
        /// <summary>
        /// Its instance_effect url must match the effect id in NodeMaterialEffect.
        /// </summary>
        public static string NodeMaterial = "  <material id=\"material-lorderoNode\" name=\"Lordero Node Material\">\r\n\t\t<instance_effect url=\"#effect-lorderoNode\" />\r\n    </material>\r\n";
        /// <summary>
        /// One triangle: three positions of three floats each (count 9, stride 3), normals all
        /// along +Y, and two UV floats per vertex (count 6, stride 2). Every input uses offset 0,
        /// so the indices 0 1 2 pick position, normal and UV alike. The triangle spans about 0.01
        /// along Z and millionths elsewhere.
        /// </summary>
        public static string NodeGeometry = "   <geometry id=\"lorderoNode\" name=\"Lordero Node Geometry\">\r\n\t\t<mesh>\r\n\t\t\t<source id=\"lorderoNode-positions\">\r\n                <float_array id=\"lorderoNode-positions-array\" count=\"9\">0 0 -0.000001 0.000001 0 0.000001 -0.000001 0 0.01</float_array>\r\n\t\t\t\t<technique_common>\r\n\t\t\t\t\t<accessor source=\"#lorderoNode-positions-array\" count=\"3\" stride=\"3\">\r\n\t\t\t\t\t\t<param name=\"X\" type=\"float\"/>\r\n\t\t\t\t\t\t<param name=\"Y\" type=\"float\"/>\r\n\t\t\t\t\t\t<param name=\"Z\" type=\"float\"/>\r\n\t\t\t\t\t</accessor>\r\n\t\t\t\t</technique_common>\r\n\t\t\t</source>\r\n\t\t\t<source id=\"lorderoNode-normals\">\r\n                <float_array id=\"lorderoNode-normals-array\" count=\"9\">0 1 0 0 1 0 0 1 0</float_array>\r\n\t\t\t\t<technique_common>\r\n\t\t\t\t\t<accessor source=\"#lorderoNode-normals-array\" count=\"3\" stride=\"3\">\r\n\t\t\t\t\t\t<param name=\"X\" type=\"float\"/>\r\n\t\t\t\t\t\t<param name=\"Y\" type=\"float\"/>\r\n\t\t\t\t\t\t<param name=\"Z\" type=\"float\"/>\r\n\t\t\t\t\t</accessor>\r\n\t\t\t\t</technique_common>\r\n\t\t\t</source>\r\n\t\t\t<source id=\"lorderoNode-uv\">\r\n                <float_array id=\"lorderoNode-uv-array\" count=\"6\">0 0 1 0 0 0</float_array>\r\n\t\t\t\t<technique_common>\r\n\t\t\t\t\t<accessor source=\"#lorderoNode-uv-array\" count=\"3\" stride=\"2\">\r\n\t\t\t\t\t\t<param name=\"S\" type=\"float\"/>\r\n\t\t\t\t\t\t<param name=\"T\" type=\"float\"/>\r\n\t\t\t\t\t</accessor>\r\n\t\t\t\t</technique_common>\r\n\t\t\t</source>\r\n\t\t\t<vertices id=\"lorderoNode-vertices\">\r\n                <input semantic=\"POSITION\" source=\"#lorderoNode-positions\"/>\r\n\t\t\t</vertices>\r\n\t\t\t<triangles count=\"1\" material=\"material-lorderoNode\">\r\n\t\t\t\t<input offset=\"0\" semantic=\"VERTEX\" source=\"#lorderoNode-vertices\"/>\r\n\t\t\t\t<input offset=\"0\" semantic=\"NORMAL\" source=\"#lorderoNode-normals\"/>\r\n\t\t\t\t<input offset=\"0\" semantic=\"TEXCOORD\" source=\"#lorderoNode-uv\" set=\"0\"/>\r\n\t\t\t\t<p>0 1 2</p>\r\n\t\t\t</triangles>\r\n\t\t</mesh>\r\n\t</geometry>\r\n";
        /// <summary>
        /// The symbol must equal the material attribute of the triangles in NodeGeometry, and
        /// target must equal NodeMaterial's id, or the binding does not resolve.
        /// </summary>
        public static string NodeGeometryInstance = "  <instance_geometry url=\"#lorderoNode\">\r\n\t\t<bind_material>\r\n            <technique_common>\r\n                <instance_material target=\"#material-lorderoNode\" symbol=\"material-lorderoNode\" />\r\n\t\t\t</technique_common>\r\n\t\t</bind_material>\r\n\t</instance_geometry>\r\n";
        /// <summary>
        /// The extra is read only under the LORDERO profile; other COLLADA readers skip it.
        /// </summary>
        public static string ExtraFlattenHierarchy = "  <extra>\r\n        <technique profile=\"LORDERO\">\r\n            <flatten_hierarchy>true</flatten_hierarchy>\r\n        </technique>\r\n    </extra>\r\n";
    }
} // namespace
