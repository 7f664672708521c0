// Stand-in for DotSpatial.Projections: the members ALNOTRO calls, handing the transformation on to ProjNET.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

namespace DotSpatial.Projections
{
    public class ProjectionInfo
    {
        internal CoordinateSystem System { get; }
        ProjectionInfo(CoordinateSystem cs) { System = cs; }

        /// <summary>Reads a PROJ.4 definition: longlat, or a Transverse Mercator (tmerc) on GRS80 or WGS84.</summary>
        public static ProjectionInfo FromProj4String(string proj4)
        {
            var p = proj4.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.TrimStart('+').Split(new[] { '=' }, 2))
                .ToDictionary(kv => kv[0], kv => kv.Length > 1 ? kv[1] : "");
            double D(string k, double def) => p.TryGetValue(k, out var v) ? double.Parse(v, CultureInfo.InvariantCulture) : def;
            var ellipsoid = p.TryGetValue("ellps", out var e) && e == "GRS80" ? Ellipsoid.GRS80 : Ellipsoid.WGS84;
            var geo = new CoordinateSystemFactory().CreateGeographicCoordinateSystem(
                ellipsoid == Ellipsoid.GRS80 ? "GRS80" : "WGS84", AngularUnit.Degrees, HorizontalDatum.WGS84,
                PrimeMeridian.Greenwich, new AxisInfo("Lon", AxisOrientationEnum.East), new AxisInfo("Lat", AxisOrientationEnum.North));
            if (!p.TryGetValue("proj", out var proj) || proj == "longlat" || proj == "latlong") return new ProjectionInfo(geo);
            if (proj != "tmerc") throw new NotSupportedException("Proyección no soportada: " + proj);
            var parameters = new List<ProjectionParameter>
            {
                new ProjectionParameter("latitude_of_origin", D("lat_0", 0)),
                new ProjectionParameter("central_meridian", D("lon_0", 0)),
                new ProjectionParameter("scale_factor", D("k", D("k_0", 1))),
                new ProjectionParameter("false_easting", D("x_0", 0)),
                new ProjectionParameter("false_northing", D("y_0", 0)),
            };
            var f = new CoordinateSystemFactory();
            var projection = f.CreateProjection("Transverse Mercator", "Transverse_Mercator", parameters);
            var cs = f.CreateProjectedCoordinateSystem("tmerc", (GeographicCoordinateSystem)geo, projection, LinearUnit.Metre,
                new AxisInfo("East", AxisOrientationEnum.East), new AxisInfo("North", AxisOrientationEnum.North));
            return new ProjectionInfo(cs);
        }

        internal static ProjectionInfo Wgs84 { get; } = new ProjectionInfo(GeographicCoordinateSystem.WGS84);
    }

    public static class KnownCoordinateSystems
    {
        public static GeographicSystems Geographic { get; } = new GeographicSystems();
    }

    public class GeographicSystems
    {
        public GeographicCategories.World World { get; } = new GeographicCategories.World();
    }

    public static class Reproject
    {
        /// <summary>Transforms numPoints x,y pairs of xy (and z) in place, from source to dest.</summary>
        public static void ReprojectPoints(double[] xy, double[] z, ProjectionInfo source, ProjectionInfo dest, int startIndex, int numPoints)
        {
            var t = new CoordinateTransformationFactory().CreateFromCoordinateSystems(source.System, dest.System).MathTransform;
            for (int i = startIndex; i < startIndex + numPoints; i++)
            {
                // the array form, not the tuple one: the test host may load another System.ValueTuple
                var r = t.Transform(new[] { xy[2 * i], xy[2 * i + 1] });
                xy[2 * i] = r[0]; xy[2 * i + 1] = r[1];
            }
        }
    }
}

namespace DotSpatial.Projections.GeographicCategories
{
    public class World
    {
        public ProjectionInfo WGS1984 => ProjectionInfo.Wgs84;
    }
}

namespace DotSpatial.Projections.ProjectedCategories
{
    /// <summary>AzimuthForm imports this namespace; no projected category is used.</summary>
    internal static class Placeholder { }
}
