/*
 * Helpers for reading and editing JSON. They turn an array of field descriptors into FieldData,
 * convert JSON to a DataTable through Json.NET's JSON-to-XML conversion, read a chart title, read
 * or replace a value by a property path, and find descendant properties by name. Lookups by path
 * walk the read-only JsonDocument directly. Replacing a value copies the document into a mutable
 * JsonNode tree and returns a new document. DescendantPropertyValues relies on
 * RecursiveEnumerableExtensions.Traverse for its depth-first walk.
 */
using System.Data;
using System.Linq;
using System.Text.Json;
using ZaldeTec.Core.Enums;
using ZaldeTec.SerializationTypes;
using JsonConvert = Newtonsoft.Json.JsonConvert;
using System.Xml;
using System.Text.Json.Nodes;

namespace ZaldeTec.Infrastructure.Helpers
{
    public static class JsonElementHelper
    {
        /// <summary>
        /// Заполняет массив полей
        /// </summary>
        /// <param name="fieldsElement">Элемент json со всеми полями DataSet-а</param>
        public static Dictionary<int, FieldData> GetFieldsDictionary(JsonElement fieldsElement)
        {
            // EnumerateArray throws InvalidOperationException when fieldsElement is not a JSON
            // array. The array is materialized so that each item can be reached by its position i.
            var fieldsArray = fieldsElement.EnumerateArray().ToArray();

            Dictionary<int, FieldData> dict = new Dictionary<int, FieldData>();

            for (int i = 0; i < fieldsArray.Length; i++)
            {
                // The TryGetProperty results are ignored, so a missing property leaves a default
                // element. A missing id therefore keeps 0, because the id check tests ValueKind
                // first.
                fieldsArray[i].TryGetProperty("id", out JsonElement jsonElementId);
                fieldsArray[i].TryGetProperty("field_type", out JsonElement jsonElementFieldType);
                fieldsArray[i].TryGetProperty("column", out JsonElement jsonElementColumn);
                fieldsArray[i].TryGetProperty("alias", out JsonElement jsonElementAlias);
                fieldsArray[i].TryGetProperty("data_type", out JsonElement jsonElementDataType);

                var columnName = jsonElementColumn.ToString();
                var columnAlias = jsonElementAlias.ToString();
                int id = 0;

                // The id is parsed from its ToString text, so a JSON number 7 and the string "7"
                // both give 7, while "7a" throws with the parameter name items[i].id.
                if (jsonElementId.ValueKind != JsonValueKind.Undefined && !int.TryParse(jsonElementId.ToString(), out id))
                    throw new ArgumentException("WrongIntFormat", $"items[{i}].id");

                // Enum.TryParse also accepts numeric text, so IsDefined is needed to reject
                // numbers that have no matching member, such as "999".
                if (!Enum.TryParse(jsonElementFieldType.ToString(), out DataSetFieldType fieldType) || !Enum.IsDefined(typeof(DataSetFieldType), fieldType))
                    throw new ArgumentException("WrongEnumFormat", $"field_type");

                if (!Enum.TryParse(jsonElementDataType.ToString(), out DataSetFieldDataType dataType) || !Enum.IsDefined(typeof(DataSetFieldDataType), dataType))
                    throw new ArgumentException("WrongEnumFormat", $"data_type");

                FieldData newField = new FieldData
                {
                    Id = id,
                    FieldType = fieldType,
                    ColumnName = columnName,
                    ColumnAlias = columnAlias,
                    DataType = dataType
                };

                // The key is the item's position in the input array, not its id, so the keys run
                // 0..n-1 in input order.
                dict[i] = newField;
            }

            return dict;
        }

        public static DataTable ReadDataTableFromJSON(string jsonString, string tableName)
        {
            string rootNode = "Root_Json_Node";

            // Strips the outer braces so that a root object and a root array can be wrapped the
            // same way. {"a":[{"x":1}]} becomes "a":[{"x":1}], is rebraced to { "a":[...] } and
            // then nested under Root_Json_Node. A root array [...] skips the rebracing and becomes
            // the value of Root_Json_Node directly.
            jsonString = jsonString.Trim().TrimStart('{').TrimEnd('}');
            if (!(jsonString.StartsWith('[') && jsonString.EndsWith(']')))
            {
                jsonString = "{ " + jsonString + " }";
            }
            jsonString = $"{{ \"{rootNode}\": {jsonString} }}";

            // writeArrayAttribute adds an array marker attribute to elements that came from JSON
            // arrays, so a one-item array stays distinguishable from a plain object in the XML.
            var tablesXmlNode = JsonConvert.DeserializeXmlNode(jsonString, rootNode, writeArrayAttribute: true);

            var dataSet = new DataSet();
            // ReadXml infers the schema from the XML, naming tables after the elements, which come
            // from the JSON property names.
            dataSet.ReadXml(new XmlNodeReader(tablesXmlNode));

            // With no tableName the Root_Json_Node table is returned. A name that is not among the
            // inferred tables gives null from the collection indexer.
            return string.IsNullOrEmpty(tableName) ? dataSet.Tables[rootNode] : dataSet.Tables[tableName];
        }

        /// <summary>
        /// Uses the same wrapping and XML conversion as ReadDataTableFromJSON, so the names listed
        /// here are the ones that method can look up.
        /// </summary>
        public static List<string> GetTableNamesFromJson(string jsonString)
        {
            string rootNode = "Root_Json_Node";

            jsonString = jsonString.Trim().TrimStart('{').TrimEnd('}');
            if (!(jsonString.StartsWith('[') && jsonString.EndsWith(']')))
            {
                jsonString = "{ " + jsonString + " }";
            }
            jsonString = $"{{ \"{rootNode}\": {jsonString} }}";

            var tablesXmlNode = JsonConvert.DeserializeXmlNode(jsonString, rootNode, writeArrayAttribute: true);

            var dataSet = new DataSet();
            dataSet.ReadXml(new XmlNodeReader(tablesXmlNode));

            var tableList = new List<string>();

            foreach (DataTable item in dataSet.Tables)
            {
                tableList.Add(item.TableName);
            }

            return tableList;
        }

        /// <summary>
        /// Reads common.title from a chart configuration. Falls back to the default title when
        /// either property is missing or the title is not a JSON string, such as a number or null.
        /// </summary>
        public static string GetDashboardItemTitleFromGraphConfigs(JsonElement jsonElement)
        {
            const string DefaultTitle = "Визуализация";

            if (!jsonElement.TryGetProperty("common", out JsonElement jsonElementCommon))
            {
                return DefaultTitle;
            }

            if (!jsonElementCommon.TryGetProperty("title", out JsonElement jsonElementTitle))
            {
                return DefaultTitle;
            }

            if (jsonElementTitle.ValueKind == JsonValueKind.String)
            {
                return jsonElementTitle.GetString();
            }

            return DefaultTitle;
        }

        public static bool IsEmptyOrDefault(this JsonElement jsonElement)
        {
            return jsonElement.ValueKind == JsonValueKind.Undefined && jsonElement.ValueEquals(string.Empty);
        }

        /// <summary>
        /// On success, returns the kind together with the ToString text: the unquoted value for a
        /// string, the raw JSON text for objects, arrays and numbers. On failure, value stays
        /// default.
        /// </summary>
        public static bool TryGetValueByPath(
            this JsonDocument jsonDocument,
            IEnumerable<string> pathJson,
            out (JsonValueKind, string) value)
        {
            value = default;
            
            if (!TryGetJsonElementByPath(jsonDocument, pathJson, out JsonElement jsonElement))
            {
                return false;
            }

            value = (jsonElement.ValueKind, jsonElement.ToString());
            return true;
        }

        /// <summary>
        /// Walks pathJson one property name at a time from the root, and an empty path returns the
        /// root itself. A missing step, or a step whose value is JSON null, fails the whole lookup,
        /// so a successful result is never null or undefined. For example, ["a","b"] on
        /// {"a":{"b":5}} yields 5, while on {"a":null} it stops at a and returns false.
        /// </summary>
        public static bool TryGetJsonElementByPath(
            this JsonDocument jsonDocument,
            IEnumerable<string> pathJson,
            out JsonElement value)
        {
            value = default;

            if (jsonDocument is null
                || jsonDocument.RootElement.IsEmptyOrDefault()
                || jsonDocument.RootElement.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            {
                return false;
            }

            var token = jsonDocument.RootElement;

            foreach (var pathElement in pathJson)
            {
                if (token.IsEmptyOrDefault())
                {
                    return false;
                }

                // token is reused as the out variable, so after this call it holds the child for
                // the next step.
                if (!token.TryGetProperty(pathElement, out token))
                {
                    return false;
                }

                if (token.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
                {
                    return false;
                }
            }

            value = token;
            return true;
        }

        /// <summary>
        /// pathJson must hold at least one segment, because the last one is read with ^1. Only a
        /// property that already exists with a non-null value is replaced; no property is ever
        /// created. The input document is left as is, and a new document is built from the edited
        /// node tree.
        /// </summary>
        public static bool TrySetJsonElementDataByPath(
            this JsonDocument jsonDocument,
            string[] pathJson,
            out JsonDocument updatedJsonDocument,
            object newValue)
        {
            updatedJsonDocument = null;
            if (jsonDocument?.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // Converts the read-only document into a mutable JsonNode tree, which is needed before
            // a value can be assigned.
            var docObject = JsonSerializer.Deserialize<JsonNode>(jsonDocument);
            var targetElement = TraverseJsonPath(docObject, pathJson);

            if (targetElement != null && targetElement[pathJson[^1]] != null)
            {
                // newValue is serialized with default options, so 5 becomes a JSON number and "x"
                // a JSON string.
                targetElement[pathJson[^1]] = JsonSerializer.SerializeToNode(newValue);

                updatedJsonDocument = JsonSerializer.SerializeToDocument(docObject);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the parent of the last path segment by walking every name except the last. With
        /// a one-segment path that parent is docObject itself, and a missing or null step gives
        /// null. For example, ["a","b","c"] returns the node at a.b.
        /// </summary>
        private static JsonNode TraverseJsonPath(JsonNode docObject, string[] pathElements)
        {
            var targetElement = docObject;
            for (int i = 0; i < pathElements.Length - 1; i++)
            {
                targetElement = targetElement?[pathElements[i]];
                if (targetElement == null)
                {
                    return null;
                }
            }

            return targetElement;
        }

        /// <summary>
        /// Returns all descendant JSON property values by specified
        /// name under the current JSON element. Returns an empty
        /// sequence if nothing is found or the element is of a
        /// primitive kind.
        /// </summary>
        /// <remarks>
        /// Method is case sensitive.
        /// </remarks>
        public static IEnumerable<JsonElement> DescendantPropertyValues(this JsonElement element, string name, StringComparison comparison = StringComparison.Ordinal)
        {
            // The check runs when the method is called, not when the result is enumerated, because
            // this method is not itself an iterator.
            if (name == null)
                throw new ArgumentNullException();

            return element.DescendantPropertyValues(n => name.Equals(n, comparison));
        }

        /// <summary>
        /// Returns all descendant JSON property values that match the
        /// specified predicate under the current JSON element.
        /// Returns an empty sequence if nothing is found or the
        /// element is of a primitive kind.
        /// </summary>
        public static IEnumerable<JsonElement> DescendantPropertyValues(this JsonElement element, Predicate<string> match)
        {
            if (match == null)
                throw new ArgumentNullException();

            // Traverse walks depth first from a (null, element) pair. Object members carry their
            // names and array items a null name, so array items are descended into but never
            // matched, and includeSelf false keeps the root out. Matches nested inside other
            // matches are also returned: for name a on {"a":{"a":1}} the result is {"a":1}
            // followed by 1. The query is lazy, so the owning JsonDocument must not be disposed
            // before enumeration.
            return from t in RecursiveEnumerableExtensions.Traverse<(string Name, JsonElement Value)>(
                       (null, element),
                       node => node.Value.ValueKind switch
                       {
                           JsonValueKind.Object => node.Value.EnumerateObject().Select(p => (p.Name, p.Value)),
                           JsonValueKind.Array => node.Value.EnumerateArray().Select(i => ((string)null, i)),
                           _ => Enumerable.Empty<(string Name, JsonElement Value)>()
                       },
                       includeSelf: false)
                   where t.Name != null && match(t.Name)
                   select t.Value;
        }
        /// <summary>
        /// Obtains a named property from an element of object kind,
        /// returning a nullable value instead raising an exception if
        /// the property is not found.
        /// </summary>
        /// <param name="element">
        /// The JSON element to search.
        /// </param>
        /// <param name="name">
        /// The name of the property to search for.
        /// </param>
        /// <returns>
        /// A value of type <see cref="Nullable{JsonElement}" /> which will
        /// be a non-null JSON element if the property was found or
        /// <c>null</c> if the property does not exist on the object
        /// or the element is not of object kind.
        /// </returns>
        public static JsonElement? Get(this JsonElement element, string name)
        {
            // Checking ValueKind first avoids the exception TryGetProperty throws on non-object
            // elements, so arrays and primitives simply give null.
            return element.ValueKind != JsonValueKind.Object
                || !element.TryGetProperty(name, out var value)
                            ? null
                            : value;
        }
    }
}
