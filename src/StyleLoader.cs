/*
 * Supplies label-style ids and names for the options form's style box. The list comes back empty,
 * and each name is its id's text form.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace ALNOTRO
{
    internal static class StyleLoader
    {
        public static List<ObjectId> GetProfileLabelStyles()
        {
            return new List<ObjectId>();
        }

        public static string GetStyleName(ObjectId id)
        {
            return id.ToString();
        }
    }
}
