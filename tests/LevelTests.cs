using System.Diagnostics;
using System.Net.Sockets;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Xunit;

namespace ZalroTra.Tests
{
    /// <summary>The stubs program, started once for the tests on a fresh SQLite file.</summary>
    public sealed class StandIns : IDisposable
    {
        public readonly string Database = Path.Combine(Directory.CreateTempSubdirectory("zalrotra-db").FullName, "solvolia.db");
        readonly Process stubs;

        public StandIns()
        {
            // The SQLite path goes in as the stubs program's first argument, so it writes to this
            // fixture's temporary file, while the map data file keeps its default beside
            // stubs.dll.
            stubs = Process.Start(new ProcessStartInfo("dotnet", new[] { Built("stubs", "stubs.dll"), Database }));
            // One deadline covers both ports, so together they get 30 seconds; past it the filter
            // no longer matches, the SocketException escapes and the fixture fails.
            var until = DateTime.Now.AddSeconds(30);
            foreach (int port in new[] { 1433, 8080 })
            {
                while (true)
                {
                    try
                    {
                        using (new TcpClient("127.0.0.1", port))
                            break;
                    }
                    catch (SocketException) when (DateTime.Now < until)
                    {
                        Thread.Sleep(200);
                    }
                }
            }
        }

        /// <summary>
        /// Swaps this assembly's output folder for the same folder of another project, so a path
        /// ending in tests/bin/Debug/ becomes one ending in stubs/bin/Debug/; the projects must be
        /// built with the same configuration.
        /// </summary>
        public static string Built(string project, string file) =>
            Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine(project, "bin")), file);

        /// <summary>
        /// Kill(true) ends the whole process tree, so both listening ports are released when the
        /// class is done.
        /// </summary>
        public void Dispose() => stubs.Kill(true);
    }

    public class LevelTests : IClassFixture<StandIns>
    {
        readonly StandIns standIns;

        public LevelTests(StandIns standIns) => this.standIns = standIns;

        /// <summary>Runs the program in a folder (a fresh one by default) with the answers on standard input.</summary>
        static string Run(string answers, string folder = null)
        {
            var start = new ProcessStartInfo("dotnet", new[] { StandIns.Built("src", "ZalroTra.dll") })
            {
                // A new temporary folder is used for each run unless one is given, so files the
                // program saves in its working folder do not carry over.
                WorkingDirectory = folder ?? Directory.CreateTempSubdirectory("zalrotra").FullName,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            start.Environment["http_proxy"] = "http://127.0.0.1:8080";
            using (var program = Process.Start(start))
            {
                program.StandardInput.Write(answers);
                // Closing input after the answers lets a program that reads past them see end of
                // input instead of waiting.
                program.StandardInput.Close();
                // Reading all output before waiting keeps a full output pipe from stalling the
                // program; a run longer than 60 seconds or a nonzero exit code fails the test.
                string output = program.StandardOutput.ReadToEnd();
                Assert.True(program.WaitForExit(60000));
                Assert.Equal(0, program.ExitCode);
                return output;
            }
        }

        List<object[]> Rows(string sql)
        {
            // Pooling=False closes the file with the connection, so no pooled handle stays open on
            // the shared database between program runs.
            using (var db = new SqliteConnection($"Data Source={standIns.Database};Pooling=False"))
            {
                db.Open();
                // Rows also runs statements that return nothing, such as CREATE, INSERT and DROP;
                // for these it gives an empty list.
                using (var reader = new SqliteCommand(sql, db).ExecuteReader())
                {
                    var rows = new List<object[]>();
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                    return rows;
                }
            }
        }

        [Fact]
        public void Level1_StoresEveryUnitWithItsParent()
        {
            Assert.Contains("Работа завершена!", Run("1\ny\n*\n"));
            Assert.Equal(new[] { "4948 Кыргызстан 0", "5001 Чуйская область 4948", "5002 Ошская область 4948", "5101 Аламудунский район 5001",
                    "5102 Кара-Сууйский район 5002", "5201 Лебединовский айыльный аймак 5101" },
                Rows("SELECT Id, Value, Parent FROM AteChildren ORDER BY Id").Select(r => string.Join(" ", r)));
        }

        [Fact]
        public void Level2_StoresTheStreetsOfTheChosenOblasts()
        {
            Run("2\ny\n5001,5002\n");
            // Streets are stored under the unit that holds them (5201, 5102), not under the oblast
            // that was asked for.
            Assert.Equal(new[] { "7001 9001 ул. Садовая 0 5201", "7002 9002 ул. Старая 1 5201", "7003 9003 ул. Ленина 0 5102" },
                Rows("SELECT Id, StreetId, Name, Expired, AteId FROM Street ORDER BY Id").Select(r => string.Join(" ", r)));
        }

        /// <summary>
        /// Inverse Web Mercator from EPSG:3857 metres: x = 20037508.34 gives longitude 180, and y =
        /// 0 gives atan(1)·360/π − 90 = 0.
        /// </summary>
        static double Longitude(double x3857) => x3857 * 180 / 20037508.34;

        static double Latitude(double y3857) => Math.Atan(Math.Exp(y3857 * Math.PI / 20037508.34)) * 360 / Math.PI - 90;

        [Fact]
        public void Level3_StoresAddressesConvertedTo4326()
        {
            Run("3\ny\n5001,5002\n");
            var rows = Rows("SELECT FeatureId, Latitude, Longitude, Geometry, BoundingBoxMinX, BoundingBoxMaxY, BoundingBoxCrs, BoundingBoxSrs FROM Feature ORDER BY Id");
            Assert.Equal(new object[] { "11", "12", "13" }, rows.Select(r => r[0]));
            // The stand-in's address 11 is POINT (8284012.5 5240034.25) in EPSG:3857.
            double longitude = Longitude(8284012.5);
            double latitude = Latitude(5240034.25);
            var point = Regex.Match((string)rows[0][3], @"^POINT \((\S+) (\S+)\)$");
            // The order matches the stored list: Latitude, Longitude, the point's x and y,
            // BoundingBoxMinX, BoundingBoxMaxY; a point's box shrinks to the point itself, so both
            // box values equal it.
            double[] expected = { latitude, longitude, longitude, latitude, longitude, latitude };
            var stored = new[] { rows[0][1], rows[0][2], point.Groups[1].Value, point.Groups[2].Value, rows[0][4], rows[0][5] };
            for (int i = 0; i < expected.Length; i++)
                Assert.Equal(expected[i], Convert.ToDouble(stored[i], CultureInfo.InvariantCulture), 1e-7);
            // BoundingBoxCrs keeps the source system, and BoundingBoxSrs names the one the values
            // were converted to.
            Assert.Equal("EPSG:3857 EPSG:4326", $"{rows[0][6]} {rows[0][7]}");

            // Parcel 13 has corners at 8286100 and 8286100.5: each number is converted on its own.
            double[] corners = { 8286100, 5241200, 8286180.5, 5241200, 8286180.5, 5241260.5, 8286100.5, 5241260.5, 8286100, 5241200 };
            // Takes every unsigned number from the polygon text in order, x before y for each
            // corner.
            var polygon = Regex.Matches((string)rows[2][3], @"[\d.]+").Select(m => double.Parse(m.Value, CultureInfo.InvariantCulture)).ToArray();
            Assert.Equal(corners.Length, polygon.Length);
            for (int i = 0; i < corners.Length; i++)
                Assert.Equal(i % 2 == 0 ? Longitude(corners[i]) : Latitude(corners[i]), polygon[i], 1e-7);
        }

        [Fact]
        public void Level4_StoresTheStreetsLayerWithMendedNamesIn2D()
        {
            Run("4\ny\ny\n");
            Assert.Equal(new[] { "1 ул. Тош MULTILINESTRING ((74.58 42.87, 74.62 42.87)) 42.87 74.6",
                    "2 ул. Билимдуулор MULTILINESTRING ((74.6 42.85, 74.6 42.89)) 42.87 74.6" },
                Rows("SELECT Id, Name, Geometry, round(Latitude, 9), round(Longitude, 9) FROM Street2 WHERE Id < 3 ORDER BY Id").Select(r => string.Join(" ", r)));
        }

        [Fact]
        public void Level4_WithoutDownload_ReadsTheSavedCopyOrSaysThereIsNone()
        {
            string folder = Directory.CreateTempSubdirectory("zalrotra").FullName;
            // With n to downloading and no saved file in the new folder, the program is expected
            // to report the missing file and leave Street2 empty.
            Assert.Contains("Не найден файл улиц!", Run("4\ny\nn\n", folder));
            Assert.Empty(Rows("SELECT * FROM Street2"));

            // File.WriteAllText creates no folders, so this step needs the first run to have left
            // a data folder in the working folder.
            File.WriteAllText(Path.Combine(folder, "data", "streets2.xml"), "<GetFeatureInfoResponse><Layer name=\"Улицы\"><Feature id=\"7\">" +
                "<Attribute name=\"name_ru\" value=\"ул. К!ч!р\"/><Attribute name=\"geometry\" value=\"MultiLineStringZM ((74.5 42.8 0 0, 74.7 42.8 0 0))\"/>" +
                "<BoundingBox CRS=\"EPSG:4326\" minx=\"74.5\" miny=\"42.8\" maxx=\"74.7\" maxy=\"42.8\"/></Feature></Layer></GetFeatureInfoResponse>");
            Run("4\nn\nn\n", folder);
            // The saved copy is expected back in 2D, and the name ул. К!ч!р as ул. Кочор.
            Assert.Equal(new[] { "7 ул. Кочор MULTILINESTRING ((74.5 42.8, 74.7 42.8))" },
                Rows("SELECT Id, Name, Geometry FROM Street2").Select(r => string.Join(" ", r)));
        }

        [Fact]
        public void LevelOutsideOneToFour_EndsAtOnceAndStoresNothing()
        {
            Run("1\ny\n5002\n");
            // Level 5 lies outside 1 to 4, so the program must stop before connecting, and the
            // three rows of the run above (4948, 5002, 5102) stay as they are.
            string output = Run("5\ny\n*\n");
            Assert.DoesNotContain("Успешное подключение", output);
            Assert.Equal(3, Rows("SELECT * FROM AteChildren").Count);
        }

        [Fact]
        public void AnswerNo_KeepsEarlierRows_AndARepeatedRowIsLoggedNotThrown()
        {
            Run("1\ny\n5002\n");
            // Answering n keeps the rows, so loading 5002 again repeats existing rows; the program
            // must print the query error and still finish.
            string output = Run("1\nn\n5002\n");
            Assert.Contains("Произошла ошибка в запросе!", output);
            Assert.Contains("Работа завершена!", output);
            Assert.Equal(new object[] { 4948L, 5002L, 5102L }, Rows("SELECT Id FROM AteChildren ORDER BY Id").Select(r => r[0]));
        }

        [Fact]
        public void AnswerYes_WhenTheTablesCannotBeEmptied_StopsBeforeLoading()
        {
            Run("2\ny\n5002\n");
            // A table of another program's that refers to a street keeps Street from being emptied.
            Rows("CREATE TABLE StreetNote (StreetId INTEGER REFERENCES Street(Id)); INSERT INTO StreetNote VALUES (7003)");
            try
            {
                string output = Run("1\ny\n5001\n");
                Assert.Contains("Не удалось очистить таблицы!", output);
                // A failed emptying must stop the run before any unit under 5001 is stored.
                Assert.Equal(new object[] { 4948L, 5002L, 5102L }, Rows("SELECT Id FROM AteChildren ORDER BY Id").Select(r => r[0]));
            }
            finally
            {
                // The database is shared by every test in the class, and a leftover reference
                // would keep later runs from emptying Street, so the table is dropped in finally.
                Rows("DROP TABLE StreetNote");
            }
        }
    }
}
