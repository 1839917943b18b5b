/*
 * Loads an XML string into a DataSet, whose tables are inferred from the XML structure, and then
 * either returns one table by name or lists the names of all tables.
 */
using System.Data;
using System.Xml;

namespace ZaldeTec.Core.Infrastructure.Helpers;

public static class XMLHelper
{
    public static DataTable ReadDataTableFromXML(string xmlString, string tableName)
    {
        using (var xmlReader = XmlReader.Create(new StringReader(xmlString)))
        {
            var dataSet = new DataSet();

            dataSet.ReadXml(xmlReader);

            // The string indexer of DataTableCollection returns null when no table has this name.
            return dataSet.Tables[tableName];
        }
    }

    public static List<string> GetTableNamesFromXML(string xmlString)
    {
        // Null or empty input yields an empty list instead of reaching the XML reader.
        if (string.IsNullOrEmpty(xmlString)) return new List<string>();

        using (var xmlReader = XmlReader.Create(new StringReader(xmlString)))
        {
            var dataSet = new DataSet();

            dataSet.ReadXml(xmlReader);

            var tableNames = new List<string>();

            foreach (DataTable table in dataSet.Tables)
            {
                tableNames.Add(table.TableName);
            }

            return tableNames;
        }
    }
}
