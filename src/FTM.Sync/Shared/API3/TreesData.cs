using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using FTM.Sync.Data;
using Sync.ATM3.JSON;

namespace FTM.Sync.Shared.API3
{
    /// <summary>Tree data to read or write: a project, with the version of the service's data it came as.</summary>
    public interface IProvideData
    {
        Project Project { get; }
        int Version { get; }
    }

    public static class ProvideDataCreator
    {
        public static IProvideData Create(API3DownloadTreeResponse response) => new ProvidedData(response.Tree, response.Version);

        /// <summary>The data of a project the program made (source: where it comes from, empty for the program itself).</summary>
        public static IProvideData Create(Project project, string source) => new ProvidedData(project, project.Version);

        private class ProvidedData : IProvideData
        {
            public ProvidedData(Project project, int version)
            {
                Project = project;
                Version = version;
            }

            public Project Project { get; }
            public int Version { get; }
        }
    }

    public interface ITreesDataWriter
    {
        void WriteData(IProvideData data);
    }

    public static class DataWriterCreator
    {
        /// <summary>
        /// What was written for the online tree's database (FenberaDB) and not yet sent: the projects, in order. The
        /// program sends them with the upload project.
        /// </summary>
        public static List<Project> Written { get; } = new List<Project>();

        public static ITreesDataWriter Create(SchemaType schema) => new OnlineTreeWriter();

        private class OnlineTreeWriter : ITreesDataWriter
        {
            public void WriteData(IProvideData data) => Written.Add(data.Project);
        }
    }

    public interface ITreesDataReader
    {
        /// <summary>The project of the data; of a whole tree (isWholeTree), every object is to be written into the tree.</summary>
        Project ReadProject(IProvideData data, bool isWholeTree);
    }

    public class TreesDataReader : ITreesDataReader
    {
        public Project ReadProject(IProvideData data, bool isWholeTree)
        {
            Project project = data.Project ?? new Project();
            project.Version = data.Version;
            if (isWholeTree)
                MarkToWrite(project);
            return project;
        }

        /// <summary>Gives every sync object under the item that asks for nothing the Update operation: its state is to be written.</summary>
        private static void MarkToWrite(object item)
        {
            if (item is IEnumerable list && !(item is string))
            {
                foreach (object element in list)
                    MarkToWrite(element);
                return;
            }
            if (item == null || item.GetType().Namespace != typeof(Project).Namespace)
                return;
            foreach (PropertyInfo property in item.GetType().GetProperties())
            {
                if (property.PropertyType == typeof(OperationType))
                {
                    if ((OperationType)property.GetValue(item) == OperationType.None)
                        property.SetValue(item, OperationType.Update);
                }
                else if (property.GetIndexParameters().Length == 0)
                    MarkToWrite(property.GetValue(item));
            }
        }
    }
}
