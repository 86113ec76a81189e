using FTM.Data.DB;

namespace MyFamily.Shared
{
    /// <summary>The fields of a master source.</summary>
    public class MasterSourceData
    {
        public SourceID ID { get; set; }
        public RepositoryID? RepositoryID { get; set; }
        public string Title { get; set; }
        public string Author { get; set; }
        public string PublisherName { get; set; }
        public string PublisherLocation { get; set; }
        public string PublishDate { get; set; }
        public string CallNumber { get; set; }
        public string Comment { get; set; }
        public SourceID PID { get; set; }
    }

    /// <summary>The fields of a citation.</summary>
    public class SourceData
    {
    }

    /// <summary>A source template: the fields a kind of source has.</summary>
    public class TemplateData
    {
    }

    /// <summary>A source with its citation, its template and its master source data.</summary>
    public class TemplatizedSourceData
    {
        public TemplatizedSourceData(SourceData source, TemplateData template, MasterSourceData master)
        {
            Source = source;
            Template = template;
            Master = master;
        }

        public SourceData Source { get; }
        public TemplateData Template { get; }
        public MasterSourceData Master { get; }
        /// <summary>The values of the template fields.</summary>
        public object[] Data { get; set; }
        /// <summary>The template of the source; 0 for none.</summary>
        public int TemplateId { get; set; }
    }
}
