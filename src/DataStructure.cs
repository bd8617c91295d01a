/*
 * Defines the Data record stored through NHibernate and its Fluent mapping to the table DataTable.
 * Id is the identifier, and the other five properties each map to a column of the same name.
 */
using FluentNHibernate.Mapping;
namespace ServerExtensionCSharpEmpty1
{
    public class Data
    {
        /// <summary>
        /// The setter is protected, so callers leave Id for NHibernate to assign when a row is
        /// saved.
        /// </summary>
        public virtual int Id { get; protected set; }

        public virtual string Test1 { get; set; }

        public virtual int Test2 { get; set; }

        public virtual bool Test3 { get; set; }

        public virtual string CurrentTime { get; set; }

        public virtual int ComboBox { get; set; }
    }
    public class ObjectMappedClass
    {
        public ObjectMappedClass() { }
    }

    public class DataMap : ClassMap<Data>
    {
        public DataMap()
        {
            Id(x => x.Id);
            Map(x => x.Test1);
            Map(x => x.Test2);
            Map(x => x.Test3);
            Map(x => x.CurrentTime);
            Map(x => x.ComboBox);
            Table("DataTable");
        }
    }

}
