/*
 * Console tool that asks for a level from 1 to 4, prepares database tables through SQLWorker, and
 * then fills them in one of two ways. Level 4 loads every street feature from a QGIS WMS
 * GetFeatureInfo XML response, which is downloaded or read from a cached file. Levels 1 to 3 walk
 * a JSON tree of administrative units over HTTP, then optionally load streets and address features
 * for each unit. XML text is cleaned by correctText before XmlSerializer maps it onto the
 * GetFeatureInfoResponse, Layer, Feature and Attribute classes. Geometries pass through
 * ConvertWKTToGeometry, and address geometries are first reprojected from EPSG:3857 to degrees;
 * inserts are committed in batches of 100.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;
using NetTopologySuite.IO;
using NetTopologySuite.Geometries;
using NetTopologySuite.Geometries.Utilities;

namespace ZalroTra
{
    /// <summary>
    /// Holds the whole workflow as static methods, with no instance state; the only shared resource
    /// is the SQLWorker created in Main.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            string ateChildrenUrl = "http://www.solvolia.kg/Map/ateChildren";
            string searchStreetsUrl = "http://www.solvolia.kg/Map/searchStreets";
            string searchAddressesUrl = "http://www.solvolia.kg/Map/SearchAddressesWMS";
            string qgisServerUrl = "http://map.solvolia.kg/qgis/qgis_mapserv.fcgi.exe";

            Console.WriteLine("Уровни: ");
            Console.WriteLine("1: Районы");
            Console.WriteLine("2: Районы + Улицы");
            Console.WriteLine("3: Районы + Улицы + дома");
            Console.WriteLine("4: Улицы + Перекрестки");

            Console.Write("Введите номер уровня: ");
            // Anything that is not an integer yields 0, so it exits below just as an out-of-range
            // value like 5 does.
            int level = int.TryParse(Console.ReadLine(), out level) ? level : 0;
            if (level < 1 || level > 4)
                return;

            SQLWorker sqlWorker = new SQLWorker();
            
            // Tables must exist before any insert; on failure the program waits for Enter so the
            // message stays visible, then exits.
            if (!sqlWorker.CreateTables())
            {
                Console.WriteLine("Не удалось создать таблицы!");
                Console.ReadLine();
                return;
            }
            // Later File.AppendAllText and File.WriteAllText calls write into these folders and
            // would throw if they were missing.
            if (!Directory.Exists("log"))
                Directory.CreateDirectory("log");
            if (!Directory.Exists("data"))
                Directory.CreateDirectory("data");
           
            Console.Write("Очистить базу (y|n): ");
            if (Console.ReadLine() == "y")
            {
                // Passes true for levels 1 to 3 and false for level 4.
                if (!sqlWorker.ClearTables(level < 4))
                {
                    Console.WriteLine("Не удалось очистить таблицы!");
                    Console.ReadLine();
                    return;
                }
                // Re-creates the row with id 4948, which is the parent id given to every top-level
                // unit inserted later.
                if (level < 4)
                    sqlWorker.InsertAteChild(4948, "Кыргызстан", 0, "0", 0);
            }

            string response=string.Empty;

            if (level == 4)
            {
                int l = 0;
                Console.Write("Скачать заново? (y|n): ");
                bool downloadAgain = Console.ReadLine() == "y";
                // The download is cached in data/streets2.xml, so a rerun can answer "n" and reuse
                // it; answering "n" with no cached file ends the program.
                if (downloadAgain)
                {
                    // FEATURE_COUNT is set very high so that the single GetFeatureInfo call
                    // returns all features of the layer, with their geometry included.
                    response = getFromMapServer(qgisServerUrl, "GET", @"map=C:/OSGeo4W64/projects/ГИСАР/ГИСАР.qgz&SERVICE=WMS&VERSION=1.3.0&REQUEST=GetFeatureInfo&EXCEPTIONS=INIMAGE&INFO_FORMAT=text/xml&CRS=EPSG:4326&WITH_GEOMETRY=true&WITH_MAPTIP=true&QUERY_LAYERS=Улицы&FILTER=:&FEATURE_COUNT=10000000");
                    File.WriteAllText("data/streets2.xml", response);
                }
                else if (File.Exists("data/streets2.xml"))
                {
                    response = File.ReadAllText("data/streets2.xml");
                }
                else
                {
                    Console.Write("Не найден файл улиц!");
                    Console.ReadLine();
                    return;
                }
                // The cleanup runs on the whole XML before deserialization, because XmlSerializer
                // parses the full text at once.
                response = correctText(response, true);
                XmlSerializer serializer = new XmlSerializer(typeof(GetFeatureInfoResponse));
                
                using (var sr = new StringReader(response))
                {
                    var streets2 = (GetFeatureInfoResponse)serializer.Deserialize(sr);
                    foreach (var layer in streets2.Layer)
                    {
                        // Each layer gets its own transaction, and inside it the work is committed
                        // and reopened every 100 features. The counter l is never reset between
                        // layers, so the batch boundaries and progress numbers run across all
                        // layers.
                        sqlWorker.BeginTransaction();
                        if (layer != null && layer.Feature != null && layer.Feature.Count > 0)
                        {
                            foreach (var street in layer.Feature)
                            {
                                if (l > 0 && l % 100 == 0)
                                {
                                    Console.WriteLine($"street: {l}/{layer.Feature.Count}");
                                    sqlWorker.Commit();
                                    sqlWorker.BeginTransaction();
                                }
                                l++;

                                // Replacing commas and parsing with the invariant culture makes
                                // "74,5" and "74.5" both read as 74.5, whatever the machine
                                // locale.
                                double maxx = double.Parse(street.BoundingBox.Maxx.Replace(",", "."), CultureInfo.InvariantCulture.NumberFormat);
                                double minx = double.Parse(street.BoundingBox.Minx.Replace(",", "."), CultureInfo.InvariantCulture.NumberFormat);
                                double maxy = double.Parse(street.BoundingBox.Maxy.Replace(",", "."), CultureInfo.InvariantCulture.NumberFormat);
                                double miny = double.Parse(street.BoundingBox.Miny.Replace(",", "."), CultureInfo.InvariantCulture.NumberFormat);

                                // Returns the normalized WKT and its centroid; if parsing fails it
                                // returns null and leaves X and Y at 0.
                                string geom = ConvertWKTToGeometry(street.Attribute.Find(a=> a.Name == "geometry").Value, out double X, out double Y);
                                // A centroid with either coordinate exactly 0 is treated as
                                // missing. For example, minx 74 and maxx 75 give X = 74.5 from the
                                // bounding box instead.
                                if (X==0 || Y==0)
                                {
                                    X = (maxx + minx) / 2;
                                    Y = (maxy + miny) / 2;
                                }
                                string name = correctText(street.Attribute.Find(a => a.Name == "name_ru").Value, false);

                                // Latitude (Y) is passed before longitude (X).
                                sqlWorker.InsertStreet2(street.Id, name, geom, Y, X);
                            }
                        }
                        sqlWorker.Commit();
                    }
                }

                sqlWorker.Dispose();

                Console.WriteLine("Парсинг перекрестков завершен. Проверьте базу");
                Console.ReadLine();
                return;
            }

            // Fetches the top-level units under id 4948; their ids are offered to the user below.
            response = get(ateChildrenUrl, "POST", "ate_id=4948");
            var ateChildren = JsonConvert.DeserializeObject<AteChildren>(response);

            Console.WriteLine("Список областей: ");
            foreach (var c in ateChildren.child)
            {
                Console.WriteLine($"{c.id}: {c.value}");
            }
            Console.Write("Введите ID области: ");
            string city_id = Console.ReadLine();

            // Accepts a single id, "*" for all, or a comma list such as "3,7". An empty answer
            // splits into one empty string, so it only matches a unit whose id is empty.
            var oblasts = ateChildren.child.FindAll(c => c.id == city_id || city_id == "*" ||
                                                         city_id.Split(',').Contains(c.id));

            foreach (var city in oblasts)
            {
                // One-based position, used only in the progress text.
                int i = oblasts.IndexOf(city) + 1;

                // getAteChildren downloads the whole subtree with one request per unit.
                // getListAteChildren flattens it depth-first with parent links, so the first item
                // is the selected region itself.
                var list = getListAteChildren(getAteChildren(ateChildrenUrl, city));

                foreach (var item in list)
                {
                    // The first item has no parent link, so it is attached to 4948, and every
                    // deeper unit is attached to its tree parent. long.Parse throws on a
                    // non-numeric id.
                    sqlWorker.InsertAteChild(long.Parse(item.self.id), item.self.value, long.Parse(item.self.type),
                        item.self.code, long.Parse(item.parent != null ? item.parent.self.id : "4948"));

                    // Level 1 stops at administrative units and only logs progress for each.
                    if (level < 2)
                    {
                        string message = $"oblasts: {i}/{oblasts.Count}, rayon: {list.IndexOf(item) + 1}/{list.Count}";
                        File.AppendAllText($"log/work.txt",
                            $"{DateTime.Now.ToString("HH:mm:ss")}: {message}\r\n");
                        Console.WriteLine(message);
                        continue;
                    }
                    response = get(searchStreetsUrl, "POST", "ate_id=" + item.self.id);

                    var streets = JsonConvert.DeserializeObject<List<StreetItem>>(response);
                    if (streets != null && streets.Count > 0)
                    {
                        foreach (var street in streets)
                        {
                            // Each street has its own try block. A failure logs the exception and
                            // the last response, and the finally block still commits what was
                            // inserted, so the run moves on to the next street.
                            try
                            {
                                // Per-street counter that drives the 100-row commit batches below.
                                int j = 0;
                                sqlWorker.BeginTransaction();

                                string message =
                                    $"oblasts: {i}/{oblasts.Count}, rayon: {list.IndexOf(item) + 1}/{list.Count}, streets: {streets.IndexOf(street) + 1}/{streets.Count}";
                                File.AppendAllText($"log/work.txt",
                                    $"{DateTime.Now.ToString("HH:mm:ss")}: {message}\r\n");
                                Console.WriteLine(message);
                                
                                sqlWorker.InsertStreet(long.Parse(street.id), long.Parse(street.streetId),
                                    street.code, street.name, street.expired, long.Parse(item.self.id));


                                // continue inside try still runs the finally block, so at level 2
                                // each street's transaction is committed there.
                                if (level < 3)
                                    continue;
                                
                               
                                // Address features for one street come back as XML in the same
                                // GetFeatureInfoResponse shape as the level 4 data.
                                response = get(searchAddressesUrl, "GET", @"streetId="+street.streetId+"&building=дома&flat=квартиры&uchNum=участка", "text/xml; charset=UTF-8");
                                response = correctText(response, true);

                                XmlSerializer serializer = new XmlSerializer(typeof(GetFeatureInfoResponse));
                                using (var sr = new StringReader(response))
                                {
                                    var info = (GetFeatureInfoResponse)serializer.Deserialize(sr);
                                    foreach (var layer in info.Layer)
                                    {
                                        if (layer != null && layer.Feature != null && layer.Feature.Count > 0)
                                        {
                                            foreach (var feature in layer.Feature)
                                            {
                                                if (j > 0 && j % 100 == 0)
                                                {
                                                    sqlWorker.Commit();
                                                    sqlWorker.BeginTransaction();
                                                }
                                                j++;

                                                // Address bounding boxes arrive in EPSG:3857 metres
                                                // and are stored in degrees, so the centre fallback
                                                // below is also in degrees.
                                                double maxx = ConvertX3857To4326(feature.BoundingBox.Maxx.Replace(",", "."));
                                                double minx = ConvertX3857To4326(feature.BoundingBox.Minx.Replace(",", "."));
                                                double maxy = ConvertY3857To4326(feature.BoundingBox.Maxy.Replace(",", "."));
                                                double miny = ConvertY3857To4326(feature.BoundingBox.Miny.Replace(",", "."));

                                                // The coordinates are reprojected in the WKT text
                                                // first, then the result is parsed, normalized and
                                                // its centroid taken.
                                                string geom = ConvertWKTToGeometry(ConvertGeometry3857To4326(feature.Attribute.Find(a => a.Name == "geometry").Value), out double X, out double Y);
                                                
                                                if (X == 0 || Y == 0)
                                                {
                                                    X = (maxx + minx) / 2;
                                                    Y = (maxy + miny) / 2;
                                                }
                                                // List.Find returns null for an attribute that is
                                                // absent, which throws here and is caught by the
                                                // street's handler. That skips the street's
                                                // remaining features, while earlier rows are kept by
                                                // the commit. bool.Parse accepts only "true" or
                                                // "false", in any letter case.
                                                sqlWorker.InsertFeature(feature.Id, long.Parse(feature.Attribute.Find(a => a.Name == "propaddress_id").Value), feature.Attribute.Find(a => a.Name == "propcode").Value,
                                                   long.Parse(feature.Attribute.Find(a => a.Name == "street").Value), long.Parse(feature.Attribute.Find(a => a.Name == "ate").Value), 
                                                   feature.Attribute.Find(a => a.Name == "uchnum").Value, feature.Attribute.Find(a => a.Name == "building").Value, 
                                                   feature.Attribute.Find(a => a.Name == "flat").Value, feature.Attribute.Find(a => a.Name == "address").Value,
                                                   feature.Attribute.Find(a => a.Name == "oid").Value, feature.Attribute.Find(a => a.Name == "table").Value, 
                                                   geom, Y, X, maxx, minx, maxy, miny,
                                                   feature.BoundingBox.CRS, "EPSG:4326", layer.Name, bool.Parse(feature.Attribute.Find(a => a.Name == "deleted").Value));
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                File.AppendAllText("log/work.txt", $"#Error street_{street.id}.xml\r\n{ex.Message}\r\n{ex.StackTrace}");
                                // response holds the cleaned address XML if the failure came after
                                // that request, or still the streets JSON if it came earlier.
                                File.AppendAllText($"log/3_street_{street.id}.xml", response);
                                
                            }
                            finally
                            {
                                sqlWorker.Commit();
                            }
                        }

                    }


                }
            }

            sqlWorker.Dispose();
            // The final prompt appears only when at least one region was selected.
            if (oblasts.Count > 0)
            {
                Console.Write("Работа завершена! Проверьте базу данных");
                Console.ReadLine();
            }
        }


        /// <summary>
        /// Two modes. With xml set, it cleans raw XML text so that XmlSerializer can read it.
        /// Otherwise it normalizes one attribute value for storage.
        /// </summary>
        private static string correctText(string text, bool xml = false)
        {
            if (xml)
            {
                // Deletes a <, " or > that lies between two quotes with no = in between. For
                // example, name="A<B" becomes name="AB". Each Replace pass handles only
                // non-overlapping matches, so the loop repeats until nothing matches.
                while (Regex.IsMatch(text, "(\"[^=]*)[<\">]([^=]*\")", RegexOptions.IgnoreCase))
                {
                    text = Regex.Replace(text, "(\"[^=]*)[<\">]([^=]*\")", "$1$2", RegexOptions.IgnoreCase);
                }

                // Collapses runs of two or more spaces or tabs into one space, leaving CR and LF
                // untouched.
                while (Regex.IsMatch(text, "[^\\S\\r\\n]{2,}", RegexOptions.IgnoreCase))
                {
                    text = Regex.Replace(text, "[^\\S\\r\\n]{2,}", " ", RegexOptions.IgnoreCase);
                }

                // Strips horizontal whitespace before "<" and after ">", so that text content
                // between tags is not padded.
                while (Regex.IsMatch(text, "[^\\S\\r\\n]+<", RegexOptions.IgnoreCase))
                {
                    text = Regex.Replace(text, "[^\\S\\r\\n]+<", "<", RegexOptions.IgnoreCase);
                }
                while (Regex.IsMatch(text, ">[^\\S\\r\\n]+", RegexOptions.IgnoreCase))
                {
                    text = Regex.Replace(text, ">[^\\S\\r\\n]+", ">", RegexOptions.IgnoreCase);
                }

                // Tab and line-feed character references would otherwise become real whitespace
                // inside attribute values, so they are replaced by plain spaces.
                text = text.Replace("&#x9;", " ");
                text = text.Replace("&#xa;", " ");

                // Fixed fragments in which some letters appear as "!" are replaced by fixed
                // spellings. Order matters where fragments overlap, such as "!м!р" before "!мут".
                text = text.Replace("К!ч!р", "Кочор");
                text = text.Replace("Карта!", "Картан");
                text = text.Replace("!м!р", "Омур");
                text = text.Replace("К!м!ш", "Кумуш");
                text = text.Replace("М!з!р", "Музур");
                text = text.Replace("Б!б!", "Бубу");
                text = text.Replace("ч!р!к", "чурок");
                text = text.Replace("!мут", "Умут");
                text = text.Replace("Т!р!", "Торо");
                text = text.Replace("Т!ш", "Тош");
                text = text.Replace("Ш!к!р", "Шукур");
                text = text.Replace("Чо!", "Чон");
                text = text.Replace("Билимд!!л!р", "Билимдуулор");
                // U+001A is a control character that XML 1.0 does not allow, so it is turned into
                // a space before parsing.
                text = text.Replace("\u001A", " ");

                return text;
            }

            // Decoding runs before the &quot; replacement, so doubly encoded "&amp;quot;" first
            // becomes "&quot;" and then a plain quote. "NULL" is removed wherever it appears,
            // including inside longer text.
            text = WebUtility.HtmlDecode(text);
            text = text.Replace("NULL", "");
            text = text.Replace("&quot;", "\"");
            return text;
        }

        /// <summary>
        /// Depth-first, pre-order flattening: each node is added before its children. It sets every
        /// child's parent link as it goes, so Main can read the parent id. The list starts empty on
        /// the outer call and is shared through the recursion.
        /// </summary>
        private static List<AteChildren> getListAteChildren(AteChildren ateChildren, List<AteChildren> list = null)
        {
            list = list ?? new List<AteChildren>();
            list.Add(ateChildren);
            foreach (var c in ateChildren.children)
            {
                c.parent = ateChildren;
                getListAteChildren(c, list);
            }

            return list;
        }
        /// <summary>
        /// Makes one POST per unit and recurses into every listed child, building the children
        /// list; a null child list counts as having no children. self is set to the Child entry
        /// that was requested, which carries the id, name, type and code that Main inserts.
        /// </summary>
        private static AteChildren getAteChildren(string path, Child child)
        {

            var ateChildren = JsonConvert.DeserializeObject<AteChildren>(get(path, "POST", "ate_id=" + child.id));
            ateChildren.children = new List<AteChildren>();

            ateChildren.self = child;

            foreach (var item in ateChildren.child ?? new List<Child>())
            {
                var ate = getAteChildren(path, item);
                if (ate != null)
                    ateChildren.children.Add(ate);
            }

            return ateChildren;
        }

        /// <summary>
        /// Builds the URL by appending the query when the method is "GET", but always sends an HTTP
        /// GET. On any exception it prints the message and calls itself with count + 1. From the
        /// third attempt on, an error whose message contains the timeout text returns "{}". Beyond
        /// 100 attempts it logs and exits the process.
        /// </summary>
        private static string getFromMapServer(string uriString, string method = "GET", string queryString = null, string contentType= "application/x-www-form-urlencoded; charset=UTF-8", int count = 1)
        {
            try
            {
                // A short 3 ms pause before every request, including retries.
                Thread.Sleep(3);
                var path = (method == "GET" && queryString != null ? uriString + "?" + queryString : uriString);

                HttpClient httpClient = new HttpClient();
                HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, path);
                var response = httpClient.SendAsync(httpRequestMessage);
               
                    response.Result.EnsureSuccessStatusCode();
                    return response.Result.Content.ReadAsStringAsync().Result;
                
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                if (count > 2 && ex.Message.Contains("Время ожидания операции истекло"))
                    return "{}";
                if (count > 100)
                {
                    File.AppendAllText("log/work.txt", $" crashed!");
                    Environment.Exit(0);
                }
                return getFromMapServer(uriString, method, queryString, contentType, count + 1);
            }
        }

        /// <summary>
        /// Sends a GET with the query in the URL, or a POST with the query as a UTF-8 form body.
        /// Retries follow the same rules as getFromMapServer: a localized timeout message from the
        /// third attempt on returns "{}", and more than 100 attempts end the process.
        /// </summary>
        private static string get(string uriString, string method = "GET", string queryString = null, string contentType = "application/x-www-form-urlencoded; charset=UTF-8", int count = 1)
        {
            try
            {
                Thread.Sleep(3);
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(method == "GET" && queryString != null ? uriString + "?" + queryString : uriString);
                webRequest.Method = method;
                webRequest.ContentType = contentType;

                // A fixed set of headers sent with every request, including a cookie, origin,
                // referer and user agent.
                webRequest.Headers.Add("X-Requested-With", "XMLHttpRequest");
                webRequest.Headers.Add("Accept-Encoding", "gzip, deflate");
                webRequest.Headers.Add("Accept-Language", "ru-RU,ru;q=0.9,en-US;q=0.8,en;q=0.7");
                webRequest.Headers.Add("Cache-Control", "no-cache");
                webRequest.Headers.Add("Cookie", "astratop=1");
                webRequest.Headers.Add("Origin", "http://www.solvolia.kg");
                webRequest.Headers.Add("Sec-Metadata", "destination=empty, site=same-origin");

                // The timeout is 1,200,000 ms, which is 20 minutes per attempt.
                webRequest.Timeout = 1200000;

                webRequest.Accept = "*/*";
                webRequest.KeepAlive = true;
                webRequest.Connection = "keepAlive";
                webRequest.Host = "www.solvolia.kg";
                webRequest.Referer = "http://www.solvolia.kg/Map";
                webRequest.UserAgent = "Mozilla/5.0 (Windows NT 6.1; Win64; x64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/72.0.3626.121 Safari/537.36";
                // Matches the Accept-Encoding header above, so gzip or deflate bodies are
                // decompressed before being read as text.
                webRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                if (method.ToUpper() == "POST")
                {
                    // ContentLength must be set to the byte count before the request stream is
                    // opened; a multi-byte UTF-8 body is longer in bytes than in characters.
                    byte[] myData = Encoding.UTF8.GetBytes(queryString);
                    webRequest.ContentLength = myData.Length;
                    var stream2 = webRequest.GetRequestStream();
                    stream2.Write(myData, 0, myData.Length);
                    stream2.Close();
                }

                WebResponse webResponse = webRequest.GetResponse();
                var stream = webResponse.GetResponseStream();

                var sr = new StreamReader(stream);
                string result = sr.ReadToEnd();
                sr.Close();
                stream.Close();
                webResponse.Close();

                return result;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                if (count > 2 && ex.Message.Contains("Время ожидания операции истекло"))
                    return "{}";
                if (count > 100)
                {
                    File.AppendAllText("log/work.txt", $" crashed!");
                    Environment.Exit(0);
                }
                return get(uriString, method, queryString, contentType, count + 1);
            }
        }

        /// <summary>
        /// Intersects two WKT line strings and returns each crossing point as (label "name1 /
        /// name2", Y, X). An overlap that forms a line is not a Point or MultiPoint, so it adds
        /// nothing. Only ParseException is caught; a WKT that is not a LineString throws on the
        /// cast and propagates.
        /// </summary>
        private static List<(string, double, double)> FindIntersectionNTS(string streetName1, string streetName2, string line1, string line2)
        {
            var result = new List<(string, double, double)>();
            // Создаем парсер для WKT формата
            WKTReader reader = new WKTReader();

            try
            {
                // Парсим линии из WKT
                LineString geom1 = (LineString)reader.Read(line1);
                LineString geom2 = (LineString)reader.Read(line2);

                // Находим пересечение
                Geometry intersection = geom1.Intersection(geom2);

                // Проверяем результат
                if (!intersection.IsEmpty)
                {
                    if (intersection is Point singlePoint)
                    {
                       
                        result.Add(($"{streetName1} / {streetName2}", singlePoint.Y, singlePoint.X));
                    }
                    else if (intersection is MultiPoint multiPoint)
                    {
                        for (int i = 0; i < multiPoint.NumGeometries; i++)
                        {
                            if (multiPoint.GetGeometryN(i) is Point point)
                            {
                                result.Add(($"{streetName1} / {streetName2}", point.Y, point.X));
                            }
                        }
                    }
                }

                return result;
            }
            catch (ParseException ex)
            {
                Console.WriteLine($"Ошибка парсинга WKT: {ex.Message}");
            }
            return result;
        }

        /// <summary>
        /// Parses WKT, reports its centroid and returns normalized WKT. Null or empty input comes
        /// back unchanged with the centre at 0,0. Any exception is logged and returns null, also
        /// with the centre at 0,0.
        /// </summary>
        private static string ConvertWKTToGeometry(string wkt, out double centerX, out double centerY)
        {
            centerX = 0;
            centerY = 0;
            try
            {
                if (!string.IsNullOrEmpty(wkt))
                {
                    Geometry g = new WKTReader().Read(wkt);
                   
                    // The centroid is taken from the geometry as parsed, before any Z/M stripping
                    // or repair below.
                    centerX = g.Centroid.X;
                    centerY = g.Centroid.Y;

                    // For multi-line strings written with ZM, each part is rebuilt from X and Y
                    // only, dropping Z and M. A part that is not a LineString becomes an empty
                    // line.
                    if (wkt.Contains("ZM"))
                    {
                        if (g is MultiLineString multiLineString)
                        {
                            List<LineString> lineStrings = new List<LineString>();
                            foreach (var item in multiLineString.Geometries)
                            {
                                List<Coordinate> cords = new List<Coordinate>();

                                if (item is LineString lineString)
                                {
                                    for (int i = 0; i < lineString.NumPoints; i++)
                                    {
                                        cords.Add(new Coordinate(lineString.GetPointN(i).X, lineString.GetPointN(i).Y));
                                    }
                                }
                                lineStrings.Add(new GeometryFactory().CreateLineString(cords.ToArray()));
                            }

                            g = new GeometryFactory().CreateMultiLineString(lineStrings.ToArray());
                        }
                    }

                    if (!g.IsValid)
                    {
                        // GeometryFixer repairs invalid geometry, for example self-intersections,
                        // so that only valid shapes reach the database.
                        g = GeometryFixer.Fix(g);
                    }
                    wkt = g.ToString();
                }
                return wkt;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Ошибка получения центра {ex.Message}");
                File.AppendAllText("log/work.txt", $"Ошибка получения центра {ex.Message}");
                return null;
            }
        }


        /// <summary>
        /// Rewrites every "x y" pair of unsigned decimal numbers in a WKT string from EPSG:3857
        /// metres to degrees, leaving all other text as it is.
        /// </summary>
        private static string ConvertGeometry3857To4326(string geometry)
        {
            var matches = Regex.Matches(geometry, @"([\d\.]+) ([\d\.]+)", RegexOptions.Multiline);
            // Each pair is replaced where it stands, from the last back, so no other number that
            // holds the same digits is touched.
            foreach (Match match in matches.Reverse())
            {
                var x3857 = match.Groups[1].Value;
                var y3857 = match.Groups[2].Value;

                var x4326 = ConvertX3857To4326(x3857);
                var y4326 = ConvertY3857To4326(y3857);
                // Y is replaced before X because its index comes later in the string, so the X
                // index is still correct when its turn comes.
                geometry = geometry.Remove(match.Groups[2].Index, y3857.Length).Insert(match.Groups[2].Index, y4326.ToString(CultureInfo.InvariantCulture.NumberFormat));
                geometry = geometry.Remove(match.Groups[1].Index, x3857.Length).Insert(match.Groups[1].Index, x4326.ToString(CultureInfo.InvariantCulture.NumberFormat));
            }
            return geometry;
        }

        private static double ConvertX3857To4326(string x3857)
        {
            return ConvertX3857To4326(double.Parse(x3857, CultureInfo.InvariantCulture.NumberFormat));
        }


        /// <summary>
        /// Linear scale, where 20037508.34 m maps to 180 degrees. For example, 8,300,000 m gives
        /// about 74.56 degrees.
        /// </summary>
        private static double ConvertX3857To4326(double x3857)
        {
            return x3857 * 180d / 20037508.34d;
        }

        private static double ConvertY3857To4326(string y3857)
        {
            return ConvertY3857To4326(double.Parse(y3857, CultureInfo.InvariantCulture.NumberFormat));
        }

        /// <summary>
        /// Inverse spherical Mercator: the value is scaled to degrees, then latitude =
        /// 2·atan(e^(y·π/180))·180/π − 90, with e written as 2.7182818284. For example, y = 0 gives
        /// atan(1) = π/4, divided by π/360 is 90, minus 90 gives 0.
        /// </summary>
        private static double ConvertY3857To4326(double y3857)
        {
            var y1 = (y3857 / (20037508.34 / 180));
            var y2 = Math.Atan(Math.Pow(2.7182818284, (Math.PI / 180) * y1));
            var y3 = y2 / (Math.PI / 360);
            var y4 = y3 - 90;

            return y4;
        }

    }

    /// <summary>
    /// One entry of a unit's child list from the JSON response; Main parses id and type as long.
    /// </summary>
    public class Child
    {
        public string id { set; get; }
        public string value { set; get; }
        public string type { set; get; }

        public string code { set; get; }
    }

    public class AteH
    {
        public int type { set; get; }
    }

    public class Header
    {
        public string id { set; get; }
        public string address { set; get; }
        public string email { set; get; }
        public string fio { set; get; }
        public string phone { set; get; }
        public string head_municipality { set; get; }
        public string head_municipality_phone { set; get; }
    }

    /// <summary>
    /// The first four members are filled from the JSON response. children, parent and self are set
    /// afterwards by getAteChildren and getListAteChildren to form the tree.
    /// </summary>
    public class AteChildren
    {
        public List<Child> child { set; get; }
        public AteH ateH { set; get; }
        public bool anketa { set; get; }
        public Header header { set; get; }

        public List<AteChildren> children { set; get; }
        public AteChildren parent { set; get; }
        public Child self { set; get; }
    }

    /// <summary>
    /// One street entry from the streets JSON response; Main parses id and streetId as long before
    /// inserting.
    /// </summary>
    class StreetItem
    {
        public string id { set; get; }
        public string streetId { set; get; }
        public string code { set; get; }
        public string name { set; get; }
        public bool expired { set; get; }
    }



    /// <summary>
    /// Coordinates stay strings so that Main can normalize comma decimals before parsing them.
    /// </summary>
    [XmlRoot(ElementName = "BoundingBox")]
    public class BoundingBox
    {
        [XmlAttribute(AttributeName = "CRS")]
        public string CRS { set; get; }
        [XmlAttribute(AttributeName = "maxx")]
        public string Maxx { set; get; }
        [XmlAttribute(AttributeName = "minx")]
        public string Minx { set; get; }
        [XmlAttribute(AttributeName = "maxy")]
        public string Maxy { set; get; }
        [XmlAttribute(AttributeName = "miny")]
        public string Miny { set; get; }
        [XmlAttribute(AttributeName = "SRS")]
        public string SRS { set; get; }
    }

    [XmlRoot(ElementName = "Layer")]
    public class Layer
    {
        [XmlAttribute(AttributeName = "name")]
        public string Name { set; get; }
        /// <summary>
        /// Null when a layer has no Feature elements, which is why Main checks it before looping.
        /// </summary>
        [XmlElement(ElementName = "Feature")]
        public List<Feature> Feature { set; get; }
    }

    /// <summary>
    /// One name/value pair of a feature; Main looks attributes up by Name with List.Find.
    /// </summary>
    [XmlRoot(ElementName = "Attribute")]
    public class Attribute
    {
        [XmlAttribute(AttributeName = "value")]
        public string Value { set; get; }
        [XmlAttribute(AttributeName = "name")]
        public string Name { set; get; }
        [XmlAttribute(AttributeName = "type")]
        public string Type { set; get; }
    }



    [XmlRoot(ElementName = "Feature")]
    public class Feature
    {
        [XmlElement(ElementName = "Attribute")]
        public List<Attribute> Attribute { set; get; }
        [XmlElement(ElementName = "BoundingBox")]
        public BoundingBox BoundingBox { set; get; }
        [XmlAttribute(AttributeName = "id")]
        public string Id { set; get; }
    }

    [XmlRoot(ElementName = "GetFeatureInfoResponse")]
    public class GetFeatureInfoResponse
    {
        [XmlElement(ElementName = "BoundingBox")]
        public BoundingBox BoundingBox { set; get; }
        [XmlElement(ElementName = "Layer")]
        public List<Layer> Layer { set; get; }
    }
}
