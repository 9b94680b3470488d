/*
 * Wraps one SQL Server connection for loading address data into four tables: AteChildren, Street,
 * Feature and Street2. The constructor opens the connection from configuration, CreateTables adds
 * any missing tables, and ClearTables empties them. The Insert methods add one row per call with
 * parameterized commands. BeginTransaction stores a transaction in a field that every Insert
 * method attaches to its command, and Commit ends it; without one, each insert commits on its own.
 * Insert failures are printed to the console and swallowed, setup methods report failure by
 * returning false, and Dispose closes the shared connection.
 */
using System;
using System.Data.SqlClient;
using System.Configuration;

namespace ZalroTra
{
    internal class SQLWorker : IDisposable
    {
        /// <summary>
        /// The single connection every command in the class runs on; it is opened in the
        /// constructor and closed only by Dispose.
        /// </summary>
        private SqlConnection conn;
        /// <summary>
        /// Holds the active transaction from BeginTransaction until Commit, and is null otherwise;
        /// each Insert method reads it to decide whether to enlist its command.
        /// </summary>
        private SqlTransaction transaction;

        /// <summary>
        /// The connection opens as soon as the object is built. If the "SolvoliaConnectionString"
        /// entry is missing from configuration, the lookup returns null and construction throws.
        /// </summary>
        public SQLWorker()
        {
            string str = ConfigurationManager.ConnectionStrings["SolvoliaConnectionString"].ConnectionString;
            conn = new SqlConnection(str);
            conn.Open();
            Console.WriteLine("Успешное подключение к SQL Server!");
        }

        // Метод для создания транзакции
        public void BeginTransaction()
        {
            // Only the Closed state triggers a reopen, so the connection opened by the constructor
            // is reused. Calling this again while a transaction is still stored makes
            // SqlConnection throw, because it does not allow parallel transactions.
            if (conn.State == System.Data.ConnectionState.Closed)
            {
                conn.Open();
            }
            transaction = conn.BeginTransaction();
        }

        /// <summary>
        /// Commits and releases the stored transaction; with none stored, the null-conditional
        /// calls make this do nothing. A failed commit throws to the caller and leaves the field
        /// set.
        /// </summary>
        public void Commit()
        {
            transaction?.Commit();
            transaction?.Dispose(); // лучше освободить транзакцию
            // Clearing the field makes later Insert calls run without a transaction, each
            // committing on its own.
            transaction = null;
        }

        /// <summary>
        /// Runs one batch that creates each of the four tables only if no table of that name
        /// exists. Repeat calls leave existing tables as they are, whatever columns they have. The
        /// indexes sit inside the same BEGIN blocks, so they are built only together with a new
        /// table. Like ClearTables, the command is not enlisted in the stored transaction.
        /// </summary>
        public bool CreateTables()
        {
            try
            {
                using (SqlCommand cmd = new SqlCommand(
                @"IF NOT EXISTS (
                    SELECT * FROM INFORMATION_SCHEMA.TABLES 
                    WHERE TABLE_NAME = 'AteChildren'
                )
                BEGIN
	                CREATE TABLE AteChildren (
		                Id BIGINT PRIMARY KEY,
		                Value NVARCHAR(128) NOT NULL,
		                Type BIGINT NOT NULL DEFAULT(0),
		                Code NVARCHAR(128) NULL,
		                Parent BIGINT NOT NULL DEFAULT(0)
	                );
                END;

                IF NOT EXISTS (
                    SELECT * FROM INFORMATION_SCHEMA.TABLES 
                    WHERE TABLE_NAME = 'Street'
                )
                BEGIN
	                CREATE TABLE Street (
		                Id BIGINT PRIMARY KEY,
		                StreetId BIGINT NOT NULL DEFAULT(0),
		                Code NVARCHAR(128) NULL,
		                Name NVARCHAR(128) NULL,
		                Expired BIT NOT NULL DEFAULT(0),
		                AteId BIGINT NOT NULL DEFAULT(0)
	                );
                END;

                IF NOT EXISTS (
                    SELECT * FROM INFORMATION_SCHEMA.TABLES 
                    WHERE TABLE_NAME = 'Feature'
                )
                BEGIN
	                CREATE TABLE Feature (
		                Id BIGINT IDENTITY(1,1) PRIMARY KEY,
		                FeatureId NVARCHAR(128) NOT NULL DEFAULT('0'),
		                PropAddressId BIGINT NOT NULL DEFAULT(0),
		                PropCode NVARCHAR(128) NOT NULL,
		                Street BIGINT NOT NULL,
		                Ate BIGINT NOT NULL,
		                UchNum NVARCHAR(128) NULL,
		                Building NVARCHAR(128) NULL,
		                Flat NVARCHAR(128) NULL,
		                Address NVARCHAR(128) NULL,
		                Oid NVARCHAR(128) NOT NULL,
		                TableName NVARCHAR(128) NULL,
		                Geometry GEOGRAPHY NULL,
		                Latitude FLOAT NULL,
		                Longitude FLOAT NULL,
		                BoundingBoxMaxX FLOAT NULL,
		                BoundingBoxMinX FLOAT NULL,
		                BoundingBoxMaxY FLOAT NULL,
		                BoundingBoxMinY FLOAT NULL,
		                BoundingBoxCrs NVARCHAR(128) NULL,
		                BoundingBoxSrs NVARCHAR(128) NULL,
		                LayerName NVARCHAR(128) NULL,
		                Deleted BIT NOT NULL DEFAULT(0)
	                );

	                -- Индексы
	                CREATE INDEX IX_Feature_FeatureId ON Feature (FeatureId);
	                CREATE INDEX IX_Feature_PropAddressId ON Feature (PropAddressId);
	                CREATE INDEX IX_Feature_PropCode ON Feature (PropCode);

                END;

                IF NOT EXISTS (
                    SELECT * FROM INFORMATION_SCHEMA.TABLES 
                    WHERE TABLE_NAME = 'Street2'
                )
                BEGIN
	                CREATE TABLE Street2 (
	                    [Id] [bigint] PRIMARY KEY,
	                    [Name] [nvarchar](255) NOT NULL,
	                    [Geometry] [geography] NULL,
	                    [Latitude] [float] NULL,
	                    [Longitude] [float] NULL
                    );

	                -- Индексы
	                CREATE SPATIAL INDEX SInd_Street2_Geo ON Street2(Geometry);

                END;", conn))
                {
                    // 300 seconds, the timeout used by every command in this class, in place of
                    // the SqlCommand default of 30.
                    cmd.CommandTimeout = 300;
                    cmd.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Произошла ошибка в запросе! " + ex.Message);
                // The exception is not rethrown, so callers learn of the failure only from the
                // false result.
                return false;
            }
        }

        /// <summary>
        /// The default true empties the three address tables. False empties only Street2. TRUNCATE
        /// also restarts Feature's IDENTITY at 1. The command is not enlisted in a transaction, so
        /// call this before BeginTransaction. Returns false and logs the message if it fails.
        /// </summary>
        public bool ClearTables(bool address = true)
        {
            string script;
            if (address)
            {
                script = @"TRUNCATE TABLE [Feature];
                                        TRUNCATE TABLE [Street];
                                        TRUNCATE TABLE [AteChildren];";
            }
            else
            {
                script = @"TRUNCATE TABLE [Street2];";
            }
            try
            {
                using (SqlCommand cmd = new SqlCommand(script, conn))
                {
                    cmd.CommandTimeout = 300;
                    cmd.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Произошла ошибка в запросе! " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Adds one AteChildren row with an Id chosen by the caller, since that column has no
        /// IDENTITY. A repeated id breaks the primary key, and that error, like any other, is only
        /// printed, so the caller cannot tell the row was skipped.
        /// </summary>
        public void InsertAteChild(long id,
            string value,
            long type,
            string code,
            long parent)
        {
            try
            {
                using (SqlCommand cmd = new SqlCommand(
                @"INSERT INTO AteChildren (Id,  Value,  Type,  Code,  Parent) VALUES (@Id, @Value, @Type, @Code, @Parent);", conn))
                {
                    // Enlists only when a transaction is stored; otherwise the insert commits at
                    // once.
                    if (transaction != null)
                    {
                        cmd.Transaction = transaction;
                    }

                    cmd.Parameters.AddWithValue("@Id", id);
                    // Null strings become empty strings rather than SQL NULL. The nullable Code
                    // column therefore gets '' instead of NULL, and the NOT NULL Value column
                    // never receives null.
                    cmd.Parameters.AddWithValue("@Value", value ?? "");
                    cmd.Parameters.AddWithValue("@Type", type);
                    cmd.Parameters.AddWithValue("@Code", code ?? "");
                    cmd.Parameters.AddWithValue("@Parent", parent);
                    cmd.CommandTimeout = 300;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Произошла ошибка в запросе! " + ex.Message);
            }
        }

        /// <summary>
        /// Same pattern as InsertAteChild for the Street table. Id is again supplied by the caller,
        /// and expired is stored in the Expired BIT column.
        /// </summary>
        public void InsertStreet(long id,
            long street_id,
            string code,
            string name,
            bool expired,
            long ate_id)
        {
            try
            {
                using (SqlCommand cmd = new SqlCommand(
                @"INSERT INTO Street (Id,  StreetId,  Code,  Name,  Expired, AteId) VALUES (@Id, @StreetId, @Code, @Name, @Expired, @AteId);", conn))
                {
                    if (transaction != null)
                    {
                        cmd.Transaction = transaction;
                    }

                    cmd.Parameters.AddWithValue("@Id", id);
                    cmd.Parameters.AddWithValue("@StreetId", street_id);
                    cmd.Parameters.AddWithValue("@Code", code ?? "");
                    cmd.Parameters.AddWithValue("@Name", name ?? "");
                    cmd.Parameters.AddWithValue("@Expired", expired);
                    cmd.Parameters.AddWithValue("@AteId", ate_id);
                    cmd.CommandTimeout = 300;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Произошла ошибка в запросе! " + ex.Message);
            }
        }

        /// <summary>
        /// Inserts one Feature row and leaves Id out of the column list, because it is an IDENTITY
        /// column the server numbers. The geometry argument is well-known text that
        /// geography::STGeomFromText parses with spatial reference ID 4326, the WGS 84 system.
        /// Latitude, longitude and the bounding box values are stored as given and are not checked
        /// against the geometry.
        /// </summary>
        public void InsertFeature(string feature_id,
            long propaddress_id,
            string propcode,
            long street,
            long ate,
            string uchnum,
            string building,
            string flat,
            string address,
            string oid,
            string table,
            string geometry,
            double latitude,
            double longitude,
            double bounding_box_maxx,
            double bounding_box_minx,
            double bounding_box_maxy,
            double bounding_box_miny,
            string bounding_box_crs,
            string bounding_box_srs,
            string layer_name,
            bool deleted)
        {
            try
            {
                using (SqlCommand cmd = new SqlCommand(
                @"INSERT INTO Feature (FeatureId, PropAddressId, PropCode, Street, Ate, UchNum, Building, Flat, Address, Oid, TableName, Geometry, Latitude, Longitude, BoundingBoxMaxX, BoundingBoxMinX, BoundingBoxMaxY, BoundingBoxMinY, BoundingBoxCrs, BoundingBoxSrs, LayerName, Deleted) VALUES (@FeatureId, @PropAddressId, @PropCode, @Street, @Ate, @UchNum, @Building, @Flat, @Address, @Oid, @TableName, geography::STGeomFromText(@Geometry, 4326), @Latitude, @Longitude, @BoundingBoxMaxX, @BoundingBoxMinX, @BoundingBoxMaxY, @BoundingBoxMinY, @BoundingBoxCrs, @BoundingBoxSrs, @LayerName, @Deleted);", conn))
                {
                    if (transaction != null)
                    {
                        cmd.Transaction = transaction;
                    }

                    // feature_id is passed without the empty-string substitution applied to the
                    // other string arguments.
                    cmd.Parameters.AddWithValue("@FeatureId", feature_id);
                    cmd.Parameters.AddWithValue("@PropAddressId", propaddress_id);
                    cmd.Parameters.AddWithValue("@PropCode", propcode ?? "");
                    cmd.Parameters.AddWithValue("@Street", street);
                    cmd.Parameters.AddWithValue("@Ate", ate);
                    cmd.Parameters.AddWithValue("@UchNum", uchnum ?? "");
                    cmd.Parameters.AddWithValue("@Building", building ?? "");
                    cmd.Parameters.AddWithValue("@Flat", flat ?? "");
                    cmd.Parameters.AddWithValue("@Address", address ?? "");
                    cmd.Parameters.AddWithValue("@Oid", oid ?? "");
                    cmd.Parameters.AddWithValue("@TableName", table ?? "");
                    // An empty or null geometry is sent as DBNull rather than '', since empty text
                    // is not valid well-known text and would fail to parse. This makes Geometry
                    // the only column in this insert that can actually receive NULL.
                    cmd.Parameters.AddWithValue("@Geometry", string.IsNullOrEmpty(geometry) ? (object)DBNull.Value : geometry);
                    cmd.Parameters.AddWithValue("@Latitude", latitude);
                    cmd.Parameters.AddWithValue("@Longitude", longitude);
                    cmd.Parameters.AddWithValue("@BoundingBoxMaxX", bounding_box_maxx);
                    cmd.Parameters.AddWithValue("@BoundingBoxMinX", bounding_box_minx);
                    cmd.Parameters.AddWithValue("@BoundingBoxMaxY", bounding_box_maxy);
                    cmd.Parameters.AddWithValue("@BoundingBoxMinY", bounding_box_miny);
                    cmd.Parameters.AddWithValue("@BoundingBoxCrs", bounding_box_crs ?? "");
                    cmd.Parameters.AddWithValue("@BoundingBoxSrs", bounding_box_srs ?? "");
                    cmd.Parameters.AddWithValue("@LayerName", layer_name ?? "");
                    cmd.Parameters.AddWithValue("@Deleted", deleted);
                    cmd.CommandTimeout = 300;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Произошла ошибка в запросе! " + ex.Message);
            }
        }

        /// <summary>
        /// Inserts one Street2 row. The string feature_id goes into the bigint Id column, so SQL
        /// Server converts it: '1024' is stored as 1024. Text that is not a whole number, or a
        /// repeated id, makes the insert fail, and only a console message shows it.
        /// </summary>
        public void InsertStreet2(string feature_id,
            string name,
            string geometry,
            double latitude,
            double longitude)
        {
            try
            {
                using (SqlCommand cmd = new SqlCommand(
                @"INSERT INTO Street2 (Id, Name, Geometry, Latitude, Longitude) VALUES (@Id, @Name, geography::STGeomFromText(@Geometry, 4326), @Latitude, @Longitude);", conn))
                {
                    if (transaction != null)
                    {
                        cmd.Transaction = transaction;
                    }

                    cmd.Parameters.AddWithValue("@Id", feature_id);
                    cmd.Parameters.AddWithValue("@Name", name ?? "");
                    // Same geometry handling as in InsertFeature: empty or null text becomes SQL
                    // NULL.
                    cmd.Parameters.AddWithValue("@Geometry", string.IsNullOrEmpty(geometry) ? (object)DBNull.Value : geometry);
                    cmd.Parameters.AddWithValue("@Latitude", latitude);
                    cmd.Parameters.AddWithValue("@Longitude", longitude);
                    cmd.CommandTimeout = 300;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Произошла ошибка в запросе! " + ex.Message);
            }
        }

        /// <summary>
        /// Closes the connection without committing. Closing a SqlConnection rolls back any
        /// transaction still pending, so rows inserted after BeginTransaction without a Commit are
        /// lost. The stored transaction object itself is not disposed here.
        /// </summary>
        public void Dispose()
        {
            conn.Close();
            conn.Dispose();
        }
    }
}
