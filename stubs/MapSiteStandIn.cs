// Stands in for the map site (www.solvolia.kg/Map/… and the QGIS server on map.solvolia.kg), which cannot
// be reached here. An HTTP server on 127.0.0.1:8080 that the program reaches as its HTTP proxy: requests
// arrive in proxy form and are served by path. Each answer is computed from the request and the data file
// (solvolia.json: units and streets by the unit's id, addresses by streetId, features by layer name).
using System.Text.Json;
using System.Xml.Linq;
using NetTopologySuite.IO;

namespace Stubs
{
    record MapData(
        Dictionary<string, JsonElement> children,
        Dictionary<string, JsonElement> streets,
        Dictionary<string, List<Dictionary<string, string>>> addresses,
        Dictionary<string, List<Dictionary<string, string>>> layers);

    static class MapSiteStandIn
    {
        public static void Run(string dataFile)
        {
            var data = JsonSerializer.Deserialize<MapData>(File.ReadAllText(dataFile));
            var app = WebApplication.Create();
            app.Urls.Add("http://127.0.0.1:8080");

            app.MapPost("/Map/ateChildren", async (HttpRequest request) =>
                Results.Json(new { child = List(data.children, (await request.ReadFormAsync())["ate_id"]) }));
            app.MapPost("/Map/searchStreets", async (HttpRequest request) =>
                Results.Json(List(data.streets, (await request.ReadFormAsync())["ate_id"])));
            app.MapGet("/Map/SearchAddressesWMS", (string streetId) =>
                FeatureInfo("Адреса", "EPSG:3857", data.addresses.GetValueOrDefault(streetId) ?? new()));
            app.MapGet("/qgis/qgis_mapserv.fcgi.exe", (HttpRequest request) =>
            {
                string layer = request.Query["QUERY_LAYERS"];
                var features = data.layers.GetValueOrDefault(layer) ?? new();
                return FeatureInfo(layer, "EPSG:4326", features.Take(int.Parse(request.Query["FEATURE_COUNT"])));
            });

            app.Run();
        }

        static JsonElement List(Dictionary<string, JsonElement> table, string id) =>
            table.TryGetValue(id, out var list) ? list : JsonDocument.Parse("[]").RootElement;

        /// <summary>A WMS GetFeatureInfo answer: one layer, a Feature per row with its attributes and the
        /// bounding box of its geometry.</summary>
        static IResult FeatureInfo(string layer, string crs, IEnumerable<Dictionary<string, string>> features) =>
            Results.Text(new XElement("GetFeatureInfoResponse",
                new XElement("Layer", new XAttribute("name", layer), features.Select(feature =>
                {
                    var box = new WKTReader().Read(feature["geometry"]).EnvelopeInternal;
                    return new XElement("Feature", new XAttribute("id", feature["id"]),
                        feature.Where(a => a.Key != "id").Select(a =>
                            new XElement("Attribute", new XAttribute("name", a.Key), new XAttribute("value", a.Value))),
                        new XElement("BoundingBox", new XAttribute("CRS", crs),
                            new XAttribute("minx", box.MinX), new XAttribute("miny", box.MinY),
                            new XAttribute("maxx", box.MaxX), new XAttribute("maxy", box.MaxY)));
                }))).ToString(), "text/xml; charset=utf-8");
    }
}
