// The stand-ins for the two hosts that ZalroTra reaches and that cannot be had here:
// SQL Server (SqlServerStandIn.cs, 127.0.0.1:1433) and the map site (MapSiteStandIn.cs, 127.0.0.1:8080).
// Usage: stubs [SQLite file, default solvolia.db] [map data file, default solvolia.json beside the program]
using Stubs;

string database = args.Length > 0 ? args[0] : "solvolia.db";
string mapData = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "solvolia.json");

_ = SqlServerStandIn.Listen(database);
MapSiteStandIn.Run(mapData);
