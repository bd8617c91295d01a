/*
 * Runs an SQLite database through NHibernate and keeps a JSON snapshot of its rows in a static
 * string. Do starts a background thread that deletes any old projectData.db, builds the schema
 * from the Fluent mappings and seeds ten rows, storing the session factory and the first snapshot
 * in static fields. DeleteLine and AddItem join that thread before using the factory, change rows,
 * then call ReadData to refresh the snapshot, so Do must have been called first.
 */
using FluentNHibernate.Cfg.Db;
using FluentNHibernate.Cfg;
using NHibernate;
using NHibernate.Cfg;
using log4net;
using NHibernate.Tool.hbm2ddl;
using System.IO;
using Newtonsoft.Json;
using System.Reflection;
using System;
using System.Threading;
using System.Collections.Generic;

namespace ServerExtensionCSharpEmpty1
{
    public class SQLConnecter
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Set by the background thread and null until DoInBackground has built it, so every method
        /// that opens a session depends on that thread having finished.
        /// </summary>
        private static ISessionFactory sessionFactory;
        /// <summary>
        /// Null until Do runs, so DeleteLine and AddItem throw on Join if Do was never called.
        /// </summary>
        private Thread thread;
        public SQLConnecter()
        {

        }
        public void Do()
        {
            thread = new Thread(DoInBackground);
            thread.Start();
        }

        public void DoInBackground()
        {
            try
            {
                sessionFactory = CreateSessionFactory();
                SeedData();
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown; if the factory build failed,
                // sessionFactory stays null for later callers.
                log.Info("connecting smdskmdkms excepction = " + ex.Message);
            }
        }
        /// <summary>
        /// JSON text of the latest rows read; empty until seeding has produced its first snapshot.
        /// </summary>
        private static string data = "";

        public static string MyData
        {
            get { return data; }
            set
            {
                if (data != value)
                {
                    data = value;
                }
            }
        }
        //creation of our session factory
        private static ISessionFactory CreateSessionFactory()
        {
            // ExposeConfiguration runs BuildSchema before the factory is built, so the database
            // file is recreated on every start.
            return Fluently.Configure()
                .Database(SQLiteConfiguration.Standard.UsingFile("projectData.db"))
                .Mappings(m => m.FluentMappings.AddFromAssemblyOf<Data>())
                .ExposeConfiguration(BuildSchema)
                .BuildSessionFactory();
        }

        //function to build our schema in our SQL database, also checks for existing file and deletes it so we don;t receive both applying
        private static void BuildSchema(Configuration config)
        {
            //pull db file from local if exists then delete
            if (File.Exists("projectData.db"))
                File.Delete("projectData.db");
            // Create(false, true) prints no script and runs the DDL against the database.
            new SchemaExport(config).Create(false, true);
        }

        private static void SeedData()
        {
            using (var session = sessionFactory.OpenSession())
            using (var transaction = session.BeginTransaction())
            {
                // For example, i = 3 gives Test1 "Example Data 4", Test2 14, Test3 false and
                // ComboBox 3; ComboBox cycles through 0 to 3.
                Data[] datas = new Data[10];
                for (int i = 0; i < datas.Length; i++)
                {

                    datas[i] = new Data();
                    datas[i].Test1 = "Example Data " + (i + 1);
                    datas[i].Test2 = i + 11;
                    datas[i].Test3 = i % 2 == 0;
                    datas[i].CurrentTime = DateTime.Now.ToString();
                    datas[i].ComboBox = i % 4;
                    session.SaveOrUpdate(datas[i]);
                }
                // Serialised before Commit, so the snapshot is built from the objects saved in
                // this session rather than read back from the table.
                MyData = JsonConvert.SerializeObject(datas, Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
                transaction.Commit();
            }
        }

        public void DeleteLine(int index)
        {
            log.Info("Deleting a line....");
            // Waits for the seeding thread, which sets the session factory.
            thread.Join();
            using (var session = sessionFactory.OpenSession())
            using (var transaction = session.BeginTransaction())
            {
                // index is a position in the list this query returns, not an Id; an out-of-range
                // value deletes nothing, but the snapshot is still refreshed.
                var rows = session
                       .QueryOver<Data>()
                       .List();
                if (index >= 0 && index < rows.Count)
                {
                    var row = rows[index];
                    Data newd = session.Get<Data>(row.Id);
                    session.Delete(newd);
                }
                session.Flush();
                transaction.Commit();
            }
            ReadData();
        }
        public void ReadData()
        {
            using (var session = sessionFactory.OpenSession())
            using (var transaction = session.BeginTransaction())
            {
                var results = session
                    .QueryOver<Data>()
                    .List();

                // Replaces the snapshot with every row as it now stands. If the query fails, the
                // exception reaches the caller and the old snapshot is kept.
                MyData = JsonConvert.SerializeObject(results, Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });

            }
        }

        public void AddItem(string test1, int test2, bool test3, int comboBox)
        {
            try
            {
                // Waits for the seeding thread, which sets the session factory.
                thread.Join();
                using (var session = sessionFactory.OpenSession())
                using (var transaction = session.BeginTransaction())
                {
                    var list = session.QueryOver<Data>()
                        .List();

                    // CurrentTime is stored as text from DateTime.Now.ToString, in local time and
                    // formatted by the current culture.
                    Data dd = new Data();
                    dd.Test1 = test1;
                    dd.Test2 = test2;
                    dd.Test3 = test3;
                    dd.CurrentTime = DateTime.Now.ToString();
                    dd.ComboBox = comboBox;
                    list.Add(dd);


                    session.SaveOrUpdate(dd);
                    session.Flush();
                    transaction.Commit();
                }
            }
            finally
            {
                // Runs even when the insert failed, so the snapshot still matches the database;
                // a failed insert still reaches the caller.
                ReadData();
            }
        }

    }
}
