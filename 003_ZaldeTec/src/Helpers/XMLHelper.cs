/*
 * Parses an XML string into a DataSet, either to return one named table or to list every table
 * name; each call parses the whole document again.
 */
using System.Data;
using System.Xml;

namespace ZaldeTec.Helpers;

public static class XMLHelper
{
    public static DataTable ReadDataTableFromXML(string xmlString, string tableName)
    {
        using XmlReader xmlReader = XmlReader.Create(new StringReader(xmlString));

        var dataSet = new DataSet();
        dataSet.ReadXml(xmlReader);

        // The DataSet's name indexer returns null when no table has this name.
        return dataSet.Tables[tableName];
    }

    public static List<string> GetTableNamesFromXML(string xmlString)
    {
        // Null or empty input yields an empty list without parsing.
        if (string.IsNullOrEmpty(xmlString))
            return new List<string>();

        using XmlReader xmlReader = XmlReader.Create(new StringReader(xmlString));

        var dataSet = new DataSet();
        dataSet.ReadXml(xmlReader);

        var tableNames = new List<string>();
        foreach (DataTable table in dataSet.Tables)
            tableNames.Add(table.TableName);

        return tableNames;
    }
}
