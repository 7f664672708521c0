using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;

namespace ALNOTRO
{
    public partial class DerroteroNotas
    {
        //--------------------------------------------------------------
        #region CONTROLES TEMPORALES (check-box y botón)

        /// <summary>
        /// Coloca un check-box (bloque _CHK_OFF) junto a cada N˚ de las tablas de derrotero y un
        /// botón "INSERTAR NOTA" por tabla. Un N˚ es el texto entero que encabeza una fila de al
        /// menos tres números; su tabla es el encabezado de columna al que se llega subiendo por
        /// la columna (EncontrarEncabezado).
        /// </summary>
        private void InsertarControles(Database db, List<Entity> numericos, ObjectId idChkOff)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                void Agregar(Entity e) { ms.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true); elementosTemp.Add(e.ObjectId); }

                // 1 ─ N˚ de cada fila: el entero más a la izquierda de una fila con ≥ 3 números
                var numerosFila = numericos
                    .GroupBy(t => Math.Round(ObtenerPos(t).Y / 0.001))
                    .Select(g => g.OrderBy(t => ObtenerPos(t).X).ToList())
                    .Where(g => g.Count >= 3 && int.TryParse(ObtenerTextoPlano(g[0]).Trim(), out _))
                    .Select(g => g[0])
                    .ToList();
                var idsNumero = new HashSet<ObjectId>(numerosFila.Select(t => t.ObjectId));

                // 2 ─ Agrupar por tabla: subir por la columna hasta el primer texto no numérico
                var encabezadoDe = new Dictionary<ObjectId, Entity>();
                Entity Encabezado(Entity t)
                {
                    if (!encabezadoDe.TryGetValue(t.ObjectId, out var enc))
                    {
                        var arriba = EncontrarEncabezado(t, tr);
                        enc = arriba == null ? null : idsNumero.Contains(arriba.ObjectId) ? Encabezado(arriba) : arriba;
                        encabezadoDe[t.ObjectId] = enc;
                    }
                    return enc;
                }

                foreach (var tabla in numerosFila.Where(t => Encabezado(t) != null)
                                                 .GroupBy(t => Encabezado(t).ObjectId))
                {
                    var encabezado = Encabezado(tabla.First());
                    double h = ObtenerAltura(encabezado);

                    // 3 ─ Botón INSERTAR NOTA a la izquierda del encabezado: marco, relleno y texto
                    var ext = encabezado.GeometricExtents;
                    var texto = new MText
                    {
                        Contents = "INSERTAR NOTA",
                        TextHeight = h,
                        Attachment = AttachmentPoint.MiddleRight,
                        Location = new Point3d(ext.MinPoint.X - h, ObtenerPos(encabezado).Y, 0)
                    };
                    var caja = texto.GeometricExtents;
                    var marco = new Polyline();
                    marco.AddVertexAt(0, new Point2d(caja.MinPoint.X - h / 2, caja.MinPoint.Y - h / 2), 0, 0, 0);
                    marco.AddVertexAt(1, new Point2d(caja.MaxPoint.X + h / 2, caja.MinPoint.Y - h / 2), 0, 0, 0);
                    marco.AddVertexAt(2, new Point2d(caja.MaxPoint.X + h / 2, caja.MaxPoint.Y + h / 2), 0, 0, 0);
                    marco.AddVertexAt(3, new Point2d(caja.MinPoint.X - h / 2, caja.MaxPoint.Y + h / 2), 0, 0, 0);
                    marco.Closed = true;
                    marco.Color = Color.FromColorIndex(ColorMethod.ByAci, 3);
                    Agregar(marco);

                    var relleno = new Hatch();
                    relleno.SetDatabaseDefaults();
                    relleno.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                    relleno.Color = Color.FromColorIndex(ColorMethod.ByAci, 8);
                    relleno.Transparency = new Transparency(230);
                    Agregar(relleno);
                    relleno.AppendLoop(HatchLoopTypes.Default, new ObjectIdCollection { marco.ObjectId });
                    relleno.EvaluateHatch(true);

                    texto.Color = Color.FromColorIndex(ColorMethod.ByAci, 3);
                    Agregar(texto);

                    ObjectId idBoton = texto.ObjectId;
                    foreach (var parte in new[] { marco.ObjectId, relleno.ObjectId, texto.ObjectId })
                        botonPorElemento[parte] = idBoton;

                    // 4 ─ Un check-box (lado = TAM_CHK_CM × altura del texto) a la izquierda de cada N˚
                    var numeros = tabla.OrderByDescending(t => ObtenerPos(t).Y).ToList();
                    txtPorBoton[idBoton] = numeros;
                    chkPorBoton[idBoton] = new List<ObjectId>();
                    foreach (var num in numeros)
                    {
                        double hNum = ObtenerAltura(num), lado = TAM_CHK_CM * hNum;
                        Point3d p = ObtenerPos(num);
                        double medioTexto = 0.45 * hNum * ObtenerTextoPlano(num).Trim().Length;
                        var chk = new BlockReference(new Point3d(p.X - medioTexto - hNum / 2 - lado, p.Y - lado / 2, 0), idChkOff)
                        {
                            ScaleFactors = new Scale3d(lado)
                        };
                        Agregar(chk);
                        chkEstado[chk.ObjectId] = false;
                        chkPorBoton[idBoton].Add(chk.ObjectId);
                    }
                }

                tr.Commit();
            }
        }
        #endregion
    }
}
