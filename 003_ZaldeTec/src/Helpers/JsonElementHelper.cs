/*
 * Helpers for reading JSON. They turn a field-definition array into FieldData keyed by position.
 * They convert a JSON payload into DataTables through Newtonsoft's JSON-to-XML conversion and
 * DataSet.ReadXml. They read a dashboard item title from graph configs, follow a property path
 * through a JsonDocument, and collect every property with a matching name at any depth. The deep
 * search relies on RecursiveEnumerableExtensions.Traverse, a depth-first walk that keeps a stack
 * of child enumerators instead of recursing. The two DataTable methods share the same wrapping
 * steps and differ only in what they return.
 */
using Newtonsoft.Json;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes;
using System.Collections.Generic;
using System;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Xml;

namespace ZaldeTec.Helpers
{
    public static class JsonElementHelper
    {
        /// <summary>
        /// Expects a JSON array. Each element is keyed by its position (0, 1, 2, …), not by its id.
        /// When id is absent, Id stays 0. field_type and data_type must each name a member of their
        /// enum.
        /// </summary>
        public static Dictionary<int, FieldData> GetFieldsDictionary(JsonElement fieldsElement)
        {
            var list = fieldsElement.EnumerateArray().ToArray();
            var newDictionary = new Dictionary<int, FieldData>();
            var index = 0;
            foreach (var item in list)
            {
                var hasId = item.TryGetProperty("id", out var id);
                item.TryGetProperty("field_type", out var type);
                item.TryGetProperty("column", out var column);
                item.TryGetProperty("alias", out var alias);
                item.TryGetProperty("data_type", out var dataType);

                string columnName = column.ToString();
                string columnAlias = alias.ToString();

                var fieldId = 0;

                // id.ToString() gives the raw text of a number or the content of a string, so 3 or
                // "3" parse, while 3.5 throws with the parameter name items[index].id.
                if (hasId && !int.TryParse(id.ToString(), out fieldId))
                {
                    throw new ArgumentException("WrongIntFormat", $"items[{index}].id");
                }

                DataSetFieldType fieldType;

                // Enum.TryParse also accepts numeric text, so IsDefined is needed to reject a
                // number that matches no member of the enum.
                if (!Enum.TryParse(type.ToString(), out fieldType!) ||
                    !Enum.IsDefined(typeof(DataSetFieldType), fieldType))
                {
                    throw new ArgumentException("WrongEnumFormat", $"field_type");
                }

                DataSetFieldDataType fieldDataType;

                if (!Enum.TryParse(dataType.ToString(), out fieldDataType!) ||
                    !Enum.IsDefined(typeof(DataSetFieldDataType), fieldDataType))
                {
                    throw new ArgumentException("WrongEnumFormat", $"data_type");
                }

                var fieldData = new FieldData()
                {
                    Id = fieldId,
                    FieldType = fieldType,
                    ColumnName = columnName,
                    ColumnAlias = columnAlias,
                    DataType = fieldDataType
                };

                newDictionary[index] = fieldData;
                index++;
            }

            return newDictionary;
        }

        /// <summary>
        /// The input is normalised before conversion. Every leading '{' and trailing '}' is
        /// stripped. Content that is not an array is wrapped back into one object. The result is
        /// nested under a Root_Json_Node property. For example, {"rows":[...]} becomes
        /// "rows":[...], then { "rows":[...] }, then { "Root_Json_Node": { "rows":[...] } }, and an
        /// input of [...] becomes { "Root_Json_Node": [...] }.
        /// </summary>
        public static DataTable ReadDataTableFromJSON(string jsonString, string? tableName)
        {
            string rootNodeName = "Root_Json_Node";
            jsonString = jsonString.Trim().TrimStart('{').TrimEnd('}');
            if (!(jsonString.StartsWith('[') && jsonString.EndsWith(']')))
            {
                jsonString = "{ " + jsonString + " }";
            }
            jsonString = $"{{ \"{rootNodeName}\": {jsonString} }}";

            // The same root name is passed as the XML root element, and writeArrayAttribute is
            // true; DataSet.ReadXml then infers tables and columns from the XML.
            XmlDocument dataSetXml = JsonConvert.DeserializeXmlNode(jsonString, rootNodeName, true);

            DataSet dataSet = new DataSet();
            dataSet.ReadXml(new XmlNodeReader(dataSetXml));
            // Without a table name, the table called Root_Json_Node is returned. The DataSet
            // indexer gives null when no table has the requested name.
            if (string.IsNullOrEmpty(tableName))
            {
                return dataSet.Tables[rootNodeName];
            }
            else
            {
                return dataSet.Tables[tableName];
            }
        }

        /// <summary>
        /// Runs the same conversion as ReadDataTableFromJSON and returns the name of every table
        /// the DataSet inferred, in collection order. These names are the ones that method accepts
        /// as tableName.
        /// </summary>
        public static List<string> GetTableNamesFromJson(string jsonString)
        {
            string rootNodeName = "Root_Json_Node";
            jsonString = jsonString.Trim().TrimStart('{').TrimEnd('}');
            if (!(jsonString.StartsWith('[') && jsonString.EndsWith(']')))
            {
                jsonString = "{ " + jsonString + " }";
            }
            jsonString = $"{{ \"{rootNodeName}\": {jsonString} }}";

            XmlDocument dataSetXml = JsonConvert.DeserializeXmlNode(jsonString, rootNodeName, true);

            DataSet dataSet = new DataSet();
            dataSet.ReadXml(new XmlNodeReader(dataSetXml));
            var tablesNames = new List<string>();
            foreach (DataTable dataTable in dataSet.Tables)
            {
                tablesNames.Add(dataTable.TableName);
            }
            return tablesNames;
        }

        /// <summary>
        /// Returns the fixed default title when common or common.title is missing or the title is
        /// not a string; any string title replaces the default, even an empty one.
        /// </summary>
        public static string GetDashboardItemTitleFromGraphConfigs(JsonElement jsonElement)
        {
            var resultTitle = "Визуализация";
            if (!jsonElement.TryGetProperty("common", out var commonProperty))
            {
                return resultTitle;
            }
            if (!commonProperty.TryGetProperty("title", out var titleProperty))
            {
                return resultTitle;
            }
            if (titleProperty.ValueKind == JsonValueKind.String)
            {
                resultTitle = titleProperty.GetString();
            }
            return resultTitle;
        }

        /// <summary>
        /// Unlike the method above, returns null for a missing, non-string, empty or
        /// whitespace-only title, so the caller can tell that no usable title was given.
        /// </summary>
        public static string GetDashboardItemTitleFromGraphConfigsOrDefault(JsonElement jsonElement)
        {
            if (!jsonElement.TryGetProperty("common", out var commonProperty))
            {
                return null;
            }
            if (!commonProperty.TryGetProperty("title", out var titleProperty))
            {
                return null;
            }
            if (titleProperty.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            var potentelResultTitle = titleProperty.GetString();
            if (string.IsNullOrWhiteSpace(potentelResultTitle)) 
            {
                return null;
            }
            return potentelResultTitle;
        }

        public static bool IsEmptyOrDefault(this JsonElement jsonElement)
        {
            return jsonElement.ValueKind == JsonValueKind.Undefined && jsonElement.ValueEquals(string.Empty);
        }

        /// <summary>
        /// Walks the property names in order from the root element. It returns false with a default
        /// value if the document is null or any name is not found. Otherwise it returns the last
        /// element's kind and its ToString text. For example, ["common","title"] on
        /// {"common":{"title":"T"}} gives (String, "T").
        /// </summary>
        public static bool TryGetValueByPath(this JsonDocument jsonDocument, IEnumerable<string> pathJson, out (JsonValueKind ValueKind, string Value) value)
        {
            value = default;
            if (jsonDocument is null || jsonDocument.RootElement.IsEmptyOrDefault()) return false;
            var element = jsonDocument.RootElement;
            foreach (var path in pathJson)
            {
                if (element.IsEmptyOrDefault()) return false;
                // The out argument reuses the loop variable, so each step descends one level from
                // the element found by the previous step.
                if (!element.TryGetProperty(path, out element))
                {
                    return false;
                }
            }
            value = (element.ValueKind, element.ToString());
            return true;
        }

        /// <summary>
        /// Names are compared with the given comparison, ordinal by default; a null name throws
        /// ArgumentNullException.
        /// </summary>
        public static IEnumerable<JsonElement> DescendantPropertyValues(
            this JsonElement element,
            string name,
            StringComparison comparison = StringComparison.Ordinal)
        {
            if (name == null)
                throw new ArgumentNullException();

            return element.DescendantPropertyValues(n => name.Equals(n, comparison));
        }

        /// <summary>
        /// The walk starts at the element with a null name and skips the element itself. Object
        /// children carry their property names, while array items carry null, so array items are
        /// never matched directly but properties inside them are. Values are yielded lazily in
        /// depth-first pre-order: {"a":{"a":1}} searched for "a" gives the inner object first and
        /// then 1.
        /// </summary>
        public static IEnumerable<JsonElement> DescendantPropertyValues(
            this JsonElement element,
            Predicate<string> match)
        {
            if (match == null)
                throw new ArgumentNullException();

            return (from t in RecursiveEnumerableExtensions.Traverse((Name: (string?)null, Value: element), t => t.Item2.ValueKind switch
            {
                JsonValueKind.Object => from p in t.Item2.EnumerateObject() select (p.Name, p.Value),
                JsonValueKind.Array => from i in t.Item2.EnumerateArray() select ((string?)null, i),
                _ => Enumerable.Empty<(string? Name, JsonElement Value)>(),
            }, false)
                    where t.Name != null && match(t.Name)
                    select t.Value);
        }
    }

    public static class RecursiveEnumerableExtensions
    {
        /// <summary>
        /// Yields nodes in pre-order: a node is yielded, then its child enumerator is pushed, so
        /// its whole subtree comes out before its next sibling. The stack grows with depth, not
        /// with the number of siblings.
        /// </summary>
        public static IEnumerable<T> Traverse<T>(
            T root,
            Func<T, IEnumerable<T>> children,
            bool includeSelf = true)
        {
            if (includeSelf)
                yield return root;

            Stack<IEnumerator<T>>? stack = new();

            try
            {
                stack.Push(children(root).GetEnumerator());

                while (stack.Count != 0)
                {
                    IEnumerator<T>? enumerator = stack.Peek();

                    // An exhausted enumerator is popped and disposed, and the walk resumes with
                    // its parent's next child.
                    if (!enumerator.MoveNext())
                    {
                        stack.Pop();
                        enumerator.Dispose();
                    }
                    else
                    {
                        yield return enumerator.Current;
                        stack.Push(children(enumerator.Current).GetEnumerator());
                    }
                }
            }
            finally
            {
                // If the caller stops enumerating early or an exception occurs, the enumerators
                // still on the stack are disposed here; finished ones were already popped and
                // disposed.
                foreach (IEnumerator<T>? enumerator in stack)
                    enumerator.Dispose();
            }
        }
    }
}
