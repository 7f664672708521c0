/*
 * Writes a TIN surface's vertices and triangles to a file in a format the user picks.
 * ExportSurface sets the save dialog's filter for that format, shows the dialog, and on OK hands
 * the path to the matching writer. The LandXML, DXF, CSV, TXT, OBJ and STL writers build the whole
 * text in a StringBuilder and write it in one call, replacing any existing file. They format
 * coordinates with the invariant culture, so decimals always use a dot whatever the machine
 * locale.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace ALNOTRO
{
    public static class SurfaceExporter
    {
        /// <summary>
        /// Formats offered by ExportSurface; each value needs a case in both of its switches.
        /// </summary>
        public enum ExportFormat
        {
            LandXML, DXF, SHP, CSV, TXT, GeoJSON, GML, LAS, STL, OBJ
        }

        /// <summary>
        /// Both switches key on the same enum. A value missing from the first leaves the dialog
        /// without a filter. A value missing from the second returns after the dialog and writes
        /// nothing.
        /// </summary>
        public static void ExportSurface(TinSurface tin, ExportFormat format)
        {
            // The using declaration disposes the dialog when the method returns, after the chosen
            // writer has finished.
            using var sfd = new SaveFileDialog();
            switch (format)
            {
                case ExportFormat.LandXML: sfd.Filter = "LandXML (*.xml)|*.xml"; sfd.DefaultExt = "xml"; break;
                case ExportFormat.DXF: sfd.Filter = "DXF (*.dxf)|*.dxf"; sfd.DefaultExt = "dxf"; break;
                case ExportFormat.SHP: sfd.Filter = "Shapefile (*.shp)|*.shp"; sfd.DefaultExt = "shp"; break;
                case ExportFormat.CSV: sfd.Filter = "CSV (*.csv)|*.csv"; sfd.DefaultExt = "csv"; break;
                case ExportFormat.TXT: sfd.Filter = "TXT (*.txt)|*.txt"; sfd.DefaultExt = "txt"; break;
                case ExportFormat.GeoJSON: sfd.Filter = "GeoJSON (*.geojson)|*.geojson"; sfd.DefaultExt = "geojson"; break;
                case ExportFormat.GML: sfd.Filter = "GML (*.gml)|*.gml"; sfd.DefaultExt = "gml"; break;
                case ExportFormat.LAS: sfd.Filter = "LAS (*.las)|*.las"; sfd.DefaultExt = "las"; break;
                case ExportFormat.STL: sfd.Filter = "STL (*.stl)|*.stl"; sfd.DefaultExt = "stl"; break;
                case ExportFormat.OBJ: sfd.Filter = "OBJ (*.obj)|*.obj"; sfd.DefaultExt = "obj"; break;
            }
            // Cancelling or closing the dialog returns before any file is touched.
            if (sfd.ShowDialog() != DialogResult.OK) return;
            string file = sfd.FileName;

            switch (format)
            {
                case ExportFormat.LandXML:
                    ExportLandXML(tin, file);
                    break;
                case ExportFormat.DXF: ExportDXF(tin, file); break;
                case ExportFormat.SHP: ExportSHP(tin, file); break;
                case ExportFormat.CSV: ExportCSV(tin, file); break;
                case ExportFormat.TXT: ExportTXT(tin, file); break;
                case ExportFormat.GeoJSON: ExportGeoJSON(tin, file); break;
                case ExportFormat.GML: ExportGML(tin, file); break;
                case ExportFormat.LAS: ExportLAS(tin, file); break;
                case ExportFormat.STL: ExportSTL(tin, file); break;
                case ExportFormat.OBJ: ExportOBJ(tin, file); break;
            }
        }
        
        // --- EXPORT FUNCTIONS BY FORMAT ---
        public static void ExportLandXML(TinSurface tin, string filePath)
        {
            // Every step, including the file write, sits inside the try, so a failure shows an
            // error box instead of reaching the caller; the other writers let exceptions
            // propagate.
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                // Date and time come from the local clock at export time, so two exports of the
                // same surface differ in this line.
                sb.AppendLine("<LandXML version=\"1.2\" date=\"" + DateTime.Now.ToString("yyyy-MM-dd") + "\" time=\"" + DateTime.Now.ToString("HH:mm:ss") + "\" xmlns=\"http://www.landxml.org/schema/LandXML-1.2\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://www.landxml.org/schema/LandXML-1.2 http://www.landxml.org/schema/LandXML-1.2/LandXML-1.2.xsd\">");
                sb.AppendLine("  <Units><Metric areaUnit=\"squareMeter\" linearUnit=\"meter\" volumeUnit=\"cubicMeter\" temperatureUnit=\"celsius\" pressureUnit=\"HPA\" diameterUnit=\"millimeter\" angularUnit=\"decimal degrees\" directionUnit=\"decimal degrees\" /></Units>");
                // Escape replaces XML-special characters such as & and < so the surface name
                // cannot break the attribute quoting.
                sb.AppendLine("  <Project name=\"Exportado_" + System.Security.SecurityElement.Escape(tin.Name) + "\" />");
                sb.AppendLine("  <Application name=\"ALNOTRO_CivilToolsPlugin\" version=\"1.0\" />");
                sb.AppendLine("  <Surfaces>");

                string nameEscaped = System.Security.SecurityElement.Escape(tin.Name);
                sb.AppendLine("    <Surface name=\"" + nameEscaped + "\" desc=\"Exportado desde plugin ALNOTRO\">");

                // EXTENTS
                var extents = tin.Extents;
                // The elevation range comes from the Z of the surface extents, not from scanning
                // the vertices.
                string elevMin = extents.MinPoint.Z.ToString(CultureInfo.InvariantCulture);
                string elevMax = extents.MaxPoint.Z.ToString(CultureInfo.InvariantCulture);

                sb.AppendLine($"      <Definition surfType=\"TIN\" elevMin=\"{elevMin}\" elevMax=\"{elevMax}\">");

                // VERTICES
                sb.AppendLine("        <Pnts>");
                // Null entries are skipped here and in the faces loop; the other writers iterate
                // without this filter.
                foreach (var v in tin.Vertices.Where(vert => vert != null))
                {
                    // G17 writes 17 significant digits so each double reads back unchanged, e.g.
                    // 0.1 is written as 0.10000000000000001.
                    sb.AppendLine($"          <P id=\"{v.Id}\">{v.Coordinates.X.ToString("G17", CultureInfo.InvariantCulture)} {v.Coordinates.Y.ToString("G17", CultureInfo.InvariantCulture)} {v.Coordinates.Z.ToString("G17", CultureInfo.InvariantCulture)}</P>");
                }
                sb.AppendLine("        </Pnts>");

                // TRIANGULOS/FACES
                sb.AppendLine("        <Faces>");
                foreach (var f in tin.Triangles.Where(tri => tri != null))
                {
                    // Faces refer to points by the same Id written in each P element, so a face's
                    // three numbers must match ids in the Pnts list.
                    sb.AppendLine($"          <F>{f.V1_Id} {f.V2_Id} {f.V3_Id}</F>");
                }
                sb.AppendLine("        </Faces>");
                sb.AppendLine("      </Definition>");
                sb.AppendLine("    </Surface>");

                sb.AppendLine("  </Surfaces>");
                sb.AppendLine("</LandXML>");

                // Encoding.UTF8 matches the encoding declared in the XML header and also writes a
                // byte order mark.
                System.IO.File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
                System.Windows.Forms.MessageBox.Show("Superficie '" + tin.Name + "' exportada a:\n" + filePath, "Exportación Completa", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Error exportando LandXML: " + ex.Message, "Error Exportación LandXML", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }


        public static void ExportDXF(TinSurface tin, string filePath)
        {
            var sb = new StringBuilder();
            // Writes an empty HEADER section, then opens ENTITIES; each value follows its group
            // code on its own line.
            sb.AppendLine("0\nSECTION\n2\nHEADER\n0\nENDSEC\n0\nSECTION\n2\nENTITIES");
            // Cada triángulo como 3DFACE
            foreach (var tri in tin.Triangles)
            {
                var p1 = tri.V1.Coordinates;
                var p2 = tri.V2.Coordinates;
                var p3 = tri.V3.Coordinates;
                // Group 8 puts each face on layer TIN. Codes 10/20/30, 11/21/31 and 12/22/32 hold
                // the three corners, and 13/23/33 repeats the third corner, which is how DXF
                // stores a triangular 3DFACE.
                sb.AppendLine("0\n3DFACE\n8\nTIN\n" +
                    "10\n" + p1.X.ToString(CultureInfo.InvariantCulture) + "\n20\n" + p1.Y.ToString(CultureInfo.InvariantCulture) + "\n30\n" + p1.Z.ToString(CultureInfo.InvariantCulture) + "\n" +
                    "11\n" + p2.X.ToString(CultureInfo.InvariantCulture) + "\n21\n" + p2.Y.ToString(CultureInfo.InvariantCulture) + "\n31\n" + p2.Z.ToString(CultureInfo.InvariantCulture) + "\n" +
                    "12\n" + p3.X.ToString(CultureInfo.InvariantCulture) + "\n22\n" + p3.Y.ToString(CultureInfo.InvariantCulture) + "\n32\n" + p3.Z.ToString(CultureInfo.InvariantCulture) + "\n" +
                    "13\n" + p3.X.ToString(CultureInfo.InvariantCulture) + "\n23\n" + p3.Y.ToString(CultureInfo.InvariantCulture) + "\n33\n" + p3.Z.ToString(CultureInfo.InvariantCulture)
                );
            }
            // Closes the ENTITIES section and ends the file with EOF.
            sb.AppendLine("0\nENDSEC\n0\nEOF");
            // No encoding argument, so File.WriteAllText uses UTF-8 without a byte order mark.
            File.WriteAllText(filePath, sb.ToString());
        }
        public static void ExportCSV(TinSurface tin, string filePath)
        {
            var sb = new StringBuilder();
            // The header fixes the column order ID,X,Y,Z that each line keeps; the invariant
            // culture's dot decimals keep the commas as field separators only.
            sb.AppendLine("ID,X,Y,Z");
            foreach (var v in tin.Vertices)
                sb.AppendLine($"{v.Id},{v.Coordinates.X.ToString(CultureInfo.InvariantCulture)},{v.Coordinates.Y.ToString(CultureInfo.InvariantCulture)},{v.Coordinates.Z.ToString(CultureInfo.InvariantCulture)}");
            File.WriteAllText(filePath, sb.ToString());
        }
        public static void ExportTXT(TinSurface tin, string filePath)
        {
            var sb = new StringBuilder();
            // Same fields as the CSV, separated by spaces, with no header line.
            foreach (var v in tin.Vertices)
                sb.AppendLine($"{v.Id} {v.Coordinates.X.ToString(CultureInfo.InvariantCulture)} {v.Coordinates.Y.ToString(CultureInfo.InvariantCulture)} {v.Coordinates.Z.ToString(CultureInfo.InvariantCulture)}");
            File.WriteAllText(filePath, sb.ToString());
        }
        public static void ExportOBJ(TinSurface tin, string filePath)
        {
            var sb = new StringBuilder();
            // Vertices go out as v lines in iteration order; the f lines after them list each
            // triangle's three corner vertex Ids.
            foreach (var v in tin.Vertices)
                sb.AppendLine("v " + v.Coordinates.X.ToString(CultureInfo.InvariantCulture) + " " + v.Coordinates.Y.ToString(CultureInfo.InvariantCulture) + " " + v.Coordinates.Z.ToString(CultureInfo.InvariantCulture));
            foreach (var tri in tin.Triangles)
                sb.AppendLine($"f {tri.V1.Id} {tri.V2.Id} {tri.V3.Id}");
            File.WriteAllText(filePath, sb.ToString());
        }
        public static void ExportSTL(TinSurface tin, string filePath)
        {
            var sb = new StringBuilder();
            // ASCII STL: one facet per triangle, each with its unit normal followed by its corners
            // in V1, V2, V3 order.
            sb.AppendLine("solid TIN");
            foreach (var tri in tin.Triangles)
            {
                var p1 = tri.V1.Coordinates;
                var p2 = tri.V2.Coordinates;
                var p3 = tri.V3.Coordinates;
                // The normal follows the corner order, so swapping two corners of a triangle flips
                // its direction.
                var normal = NormalFromPoints(p1, p2, p3);
                // string.Format with the invariant culture writes all three components with dot
                // decimals.
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "facet normal {0} {1} {2}", normal.X, normal.Y, normal.Z));
                sb.AppendLine("outer loop");
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "vertex {0} {1} {2}", p1.X, p1.Y, p1.Z));
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "vertex {0} {1} {2}", p2.X, p2.Y, p2.Z));
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "vertex {0} {1} {2}", p3.X, p3.Y, p3.Z));
                sb.AppendLine("endloop");
                sb.AppendLine("endfacet");
            }
            sb.AppendLine("endsolid TIN");
            File.WriteAllText(filePath, sb.ToString());
        }

        /// <summary>
        /// Returns the unit normal of the plane through the points by the right-hand rule: the
        /// cross product of u = p2 - p1 and v = p3 - p1 divided by its length. Example: p1 (0,0,0),
        /// p2 (1,0,0), p3 (0,1,0) give u (1,0,0) and v (0,1,0), so the cross product is (0,0,1),
        /// len is 1 and the normal is (0,0,1). Collinear or coincident points make len zero, and
        /// every component comes out NaN.
        /// </summary>
        public static Vector3d NormalFromPoints(Point3d p1, Point3d p2, Point3d p3)
        {
            var u = p2 - p1;
            var v = p3 - p1;
            double nx = u.Y * v.Z - u.Z * v.Y;
            double ny = u.Z * v.X - u.X * v.Z;
            double nz = u.X * v.Y - u.Y * v.X;
            double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            return new Vector3d(nx / len, ny / len, nz / len);
        }

        public static void ExportSHP(TinSurface tin, string filePath)
        {
            System.Windows.Forms.MessageBox.Show("La exportación SHP requiere NetTopologySuite. Implementa aquí según tus dependencias.");
        }
        public static void ExportGeoJSON(TinSurface tin, string filePath)
        {
            System.Windows.Forms.MessageBox.Show("La exportación GeoJSON requiere NetTopologySuite. Implementa aquí según tus dependencias.");
        }
        public static void ExportGML(TinSurface tin, string filePath)
        {
            System.Windows.Forms.MessageBox.Show("La exportación GML requiere NetTopologySuite. Implementa aquí según tus dependencias.");
        }
        public static void ExportLAS(TinSurface tin, string filePath)
        {
            System.Windows.Forms.MessageBox.Show("La exportación LAS requiere un paquete externo (LASlib, etc). Implementa aquí según tus dependencias.");
        }
    } // class
}
