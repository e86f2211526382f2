/*
 * Wraps Newtonsoft.Json JObject and JArray trees in dynamic objects, so callers can use member
 * access, string or integer indexers, dotted-path Get/Set and foreach over the same data. On each
 * read, Wrap turns child tokens into new ClueJsonObject or ClueJsonArray wrappers that hold the
 * same underlying token, so edits made through a child change the parent tree. Plain values come
 * back as raw .NET values. ClueJson2 is the entry point: it parses text, loads files, and creates
 * empty objects or arrays. Save writes the tree to disk between LockFile.Lock and LockFile.Unlock,
 * and Load reads between them.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace elements
{
    public class ClueJsonObject : DynamicObject, IEnumerable<KeyValuePair<string, object>>
    {
        /// <summary>
        /// The wrapper keeps a reference to this token and never copies it, so every wrapper over
        /// the same JObject sees the same changes.
        /// </summary>
        private readonly JObject _jObject;

        internal ClueJsonObject(JObject jObject)
        {
            _jObject = jObject;
        }

        /// <summary>
        /// This counts only top-level properties, not nested ones.
        /// </summary>
        public int Length()
        {
            return _jObject.Count;
        }

        /// <summary>
        /// Walks a dot-separated path, where parts on objects are property names and parts on
        /// arrays must parse as in-range integers. For example, "items.0.name" reads items, then
        /// element 0, then name. A missing step, an out-of-range index or a step into a plain value
        /// returns an empty string rather than null. A JSON null at the end gives null.
        /// </summary>
        public object Get(string path)
        {
            if (string.IsNullOrEmpty(path))
                return "";

            string[] parts = path.Split('.');
            JToken current = _jObject;

            foreach (string part in parts)
            {
                if (current is JObject obj)
                {
                    current = obj[part];
                }
                else if (current is JArray arr && int.TryParse(part, out int index))
                {
                    if (index >= 0 && index < arr.Count)
                        current = arr[index];
                    else
                        return "";
                }
                else
                    return "";

                if (current == null)
                    return "";
            }
            return Wrap(current);
        }

        /// <summary>
        /// Walks the path the same way as Get, but creates missing steps. A step is created as an
        /// array when the next part is an integer, and as an object otherwise. Arrays are padded
        /// with nulls up to the index. For example, Set("a.2.b", 5) on {} gives
        /// {"a":[null,null,{"b":5}]}. It returns false when a step lands on a plain value or a
        /// non-integer part meets an array.
        /// </summary>
        public bool Set(string path, object value)
        {
            string[] parts = path.Split('.');
            JToken current = _jObject;

            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i];
                bool isLast = (i == parts.Length - 1);
                bool nextIsArrayIndex = false;

                if (i + 1 < parts.Length)
                {
                    nextIsArrayIndex = int.TryParse(parts[i + 1], out _);
                }

                if (current is JObject obj)
                {
                    if (isLast)
                    {
                        obj[part] = JToken.FromObject(value);
                        return true;
                    }
                    else
                    {
                        JToken child = obj[part];
                        // An existing JSON null counts as missing, so it is replaced by a new
                        // container instead of stopping the walk.
                        if (child == null || child.Type == JTokenType.Null)
                        {
                            child = nextIsArrayIndex ? (JToken)new JArray() : new JObject();
                            obj[part] = child;
                        }
                        current = child;
                    }
                }
                else if (current is JArray arr)
                {
                    // A non-numeric part on an array stops the walk, and any containers created by
                    // earlier steps stay in the tree.
                    if (!int.TryParse(part, out int index))
                        return false;

                    // Zorg dat de lijst groot genoeg is
                    while (arr.Count <= index)
                        arr.Add(JValue.CreateNull());

                    if (isLast)
                    {
                        arr[index] = JToken.FromObject(value);
                        return true;
                    }
                    else
                    {
                        JToken child = arr[index];
                        if (child == null || child.Type == JTokenType.Null)
                        {
                            child = nextIsArrayIndex ? (JToken)new JArray() : new JObject();
                            arr[index] = child;
                        }
                        current = child;
                    }
                }
                else
                {
                    return false;
                }
            }

            return false;
        }

        public void Save(string filename, bool indented = false)
        {
            // The lock name is the file path itself, so Load and Save on the same path wait on the
            // same named semaphore.
            if (LockFile.Lock(filename))
            {
                writeToLogFile("ClueJsonObject.Save " + filename);
                var formatting = indented
                    ? Newtonsoft.Json.Formatting.Indented
                    : Newtonsoft.Json.Formatting.None;
                File.WriteAllText(filename, _jObject.ToString(formatting));
                LockFile.Unlock(filename);
            }
            else
            {
                writeToLogFile("ERROR ClueJsonObject.Save LockFile " + filename);
            }
        }

        public static void writeToLogFile(string logMessage)
        {
            WelraNex.ClueLog.log(logMessage, WelraNex.ClueLogLevel._2_INFO, @"%temp%\cluejson.log", "", true);
        }

        /// <summary>
        /// Only top-level property names are returned, in document order.
        /// </summary>
        public IEnumerable<string> Keys() =>
            _jObject.Properties().Select(p => p.Name);
        
        public string ToString(bool indented=false)
        {
            var formatting = indented
            ? Newtonsoft.Json.Formatting.Indented
            : Newtonsoft.Json.Formatting.None;
            
            return _jObject.ToString(formatting);

        }

        public override string ToString()
        {
            return this.ToString(false);
        }

        // ----- Directe property toegang (clueJson.xml) -----
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            // A missing member gives null and still returns true, so dynamic access to an absent
            // property yields null instead of a binder exception.
            JToken token = _jObject[binder.Name];
            if (token == null)
            {
                result = null;
                return true;
            }
            result = Wrap(token);
            return true;
        }

        // ----- obj["xml"] -----
        public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out object result)
        {
            // Only a single string index is handled. Any other index form returns false and the
            // runtime binder reports an error.
            if (indexes.Length == 1 && indexes[0] is string s)
            {
                JToken token = _jObject[s];
                if (token == null)
                {
                    result = null;
                    return true;
                }
                result = Wrap(token);
                return true;
            }
            result = null;
            return false;
        }

        // ----- obj["xml"] = ... -----
        public override bool TrySetIndex(SetIndexBinder binder, object[] indexes, object value)
        {
            if (indexes.Length == 1 && indexes[0] is string s)
            {
                // Unlike member assignment, this path always serializes the value with
                // JToken.FromObject and has no special case for null or for wrapper objects.
                _jObject[s] = JToken.FromObject(value);
                return true;
            }
            return false;
        }

        // ----- directe set binnen member -----
        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            // Assigning null removes the property entirely rather than storing a JSON null.
            if (value == null)
            {
                _jObject.Remove(binder.Name);
            }
            else if (value is ClueJsonObject cjo)
            {
                // Wrapper values are unwrapped to their underlying token, so the same tree is
                // attached instead of the wrapper object being serialized.
                _jObject[binder.Name] = cjo.GetJObject();
            }
            else if (value is ClueJsonArray cja)
            {
                _jObject[binder.Name] = cja.GetJArray();
            }
            else
            {
                _jObject[binder.Name] = JToken.FromObject(value);
            }

            return true;
        }

        // omzetten JToken → native .NET objecten
        private static object Wrap(JToken token)
        {
            // Objects and arrays are wrapped again on every read, so two reads of the same child
            // give two different wrappers over one token.
            if (token == null) return null;

            // JObject → ClueJsonObject
            if (token is JObject obj)
                return new ClueJsonObject(obj);

            // JArray → ClueJsonArray
            if (token is JArray arr)
                return new ClueJsonArray(arr);

            // JValue → native type
            if (token is JValue val)
                return val.Value;

            return token.ToString();
        }

        // maakt clueJson laten werken met foreach
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            // Values are wrapped lazily as the enumeration advances, so nested objects come out as
            // ClueJsonObject or ClueJsonArray, just as with member access.
            foreach (var prop in _jObject.Properties())
                yield return new KeyValuePair<string, object>(prop.Name, Wrap(prop.Value));
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// This exposes the underlying token inside the assembly so that another wrapper can be
        /// attached without being serialized.
        /// </summary>
        internal JObject GetJObject() => _jObject;

    }



    /// <summary>
    /// Array counterpart of ClueJsonObject with the same path Get/Set, Save and Wrap rules. Its
    /// indexers take a single int, and it adds Add for appending.
    /// </summary>
    public class ClueJsonArray : DynamicObject, IEnumerable<object>
    {
        private readonly JArray _jArray;

        internal ClueJsonArray(JArray jArray)
        {
            _jArray = jArray;
        }

        public int Length()
        {
            return _jArray.Count;
        }

        /// <summary>
        /// The path starts at the array, so its first part must be an integer index, for example
        /// "0.name".
        /// </summary>
        public object Get(string path)
        {
            if (string.IsNullOrEmpty(path))
                return "";

            string[] parts = path.Split('.');
            JToken current = _jArray;

            foreach (string part in parts)
            {
                if (current is JObject obj)
                {
                    current = obj[part];
                }
                else if (current is JArray arr && int.TryParse(part, out int index))
                {
                    if (index >= 0 && index < arr.Count)
                        current = arr[index];
                    else
                        return "";
                }
                else
                    return "";

                if (current == null)
                    return "";
            }
            return Wrap(current);
        }

        public bool Set(string path, object value)
        {
            string[] parts = path.Split('.');
            JToken current = _jArray;

            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i];
                bool isLast = (i == parts.Length - 1);
                bool nextIsArrayIndex = false;

                if (i + 1 < parts.Length)
                {
                    nextIsArrayIndex = int.TryParse(parts[i + 1], out _);
                }

                if (current is JObject obj)
                {
                    if (isLast)
                    {
                        obj[part] = JToken.FromObject(value);
                        return true;
                    }
                    else
                    {
                        JToken child = obj[part];
                        if (child == null || child.Type == JTokenType.Null)
                        {
                            child = nextIsArrayIndex ? (JToken)new JArray() : new JObject();
                            obj[part] = child;
                        }
                        current = child;
                    }
                }
                else if (current is JArray arr)
                {
                    if (!int.TryParse(part, out int index))
                        return false;

                    // Zorg dat de lijst groot genoeg is
                    while (arr.Count <= index)
                        arr.Add(JValue.CreateNull());

                    if (isLast)
                    {
                        arr[index] = JToken.FromObject(value);
                        return true;
                    }
                    else
                    {
                        JToken child = arr[index];
                        if (child == null || child.Type == JTokenType.Null)
                        {
                            child = nextIsArrayIndex ? (JToken)new JArray() : new JObject();
                            arr[index] = child;
                        }
                        current = child;
                    }
                }
                else
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// An array has no property names, so this always returns an empty sequence.
        /// </summary>
        public IEnumerable<string> Keys() =>
            Enumerable.Empty<string>();

        public void Save(string filename, bool indented = false)
        {
            if (LockFile.Lock(filename))
            {
                writeToLogFile("ClueJsonArray.Save " + filename);
                var formatting = indented
                    ? Newtonsoft.Json.Formatting.Indented
                    : Newtonsoft.Json.Formatting.None;
                File.WriteAllText(filename, _jArray.ToString(formatting));
                LockFile.Unlock(filename);
            }
            else
            {
                writeToLogFile("ERROR ClueJsonArray.Save LockFile " + filename);
            }
        }

        public static void writeToLogFile(string logMessage)
        {
            WelraNex.ClueLog.log(logMessage, WelraNex.ClueLogLevel._2_INFO, @"%temp%\cluejson.log", "", true);
        }

        public string ToString(bool indented = false)
        {
            var formatting = indented
            ? Newtonsoft.Json.Formatting.Indented
            : Newtonsoft.Json.Formatting.None;
            
            return _jArray.ToString(formatting);

        }

        public override string ToString()
        {
            return this.ToString(false);
        }

        // -------- Indexer: items[0] --------
        public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out object result)
        {
            // An index outside the array gives null but still returns true. A non-int index
            // returns false.
            if (indexes.Length == 1 && indexes[0] is int i)
            {
                if (i >= 0 && i < _jArray.Count)
                {
                    result = Wrap(_jArray[i]);
                    return true;
                }

                result = null;
                return true;
            }

            result = null;
            return false;
        }

        // -------- Indexer: items[0] = value --------
        public override bool TrySetIndex(SetIndexBinder binder, object[] indexes, object value)
        {
            if (indexes.Length == 1 && indexes[0] is int i)
            {
                // The array is padded with nulls so that any non-negative index can be assigned.
                while (_jArray.Count <= i)
                    _jArray.Add(JValue.CreateNull());

                JToken newVal;
                if (value is ClueJsonObject cjo)
                    newVal = cjo.GetJObject();
                else if (value is ClueJsonArray cja)
                    newVal = cja.GetJArray();
                else
                    newVal = (value == null)
                        ? JValue.CreateNull()
                        : JToken.FromObject(value);

                // The value is stored first and trailing nulls are trimmed afterwards. For
                // example, [1,2,3] with items[5] = null pads to six elements, then trims back to
                // [1,2,3]. With items[2] = null the result is [1,2], so assigning null to the end
                // shrinks the array.
                _jArray[i] = newVal;
                
                // Trim trailing null values
                for (int idx = _jArray.Count - 1; idx >= 0; idx--) {
                    if (_jArray[idx].Type != JTokenType.Null) break;
                    _jArray.RemoveAt(idx);
                }

                return true;
            }

            return false;
        }

        // -------- Voeg item toe (array.Add(obj)) --------
        public ClueJsonArray Add(object item)
        {
            // Wrappers are unwrapped to their token in the same way as in TrySetIndex.
            JToken token;

            if (item is ClueJsonObject cjo)
                token = cjo.GetJObject();
            else if (item is ClueJsonArray cja)
                token = cja.GetJArray();
            else
                token = JToken.FromObject(item);

            _jArray.Add(token);
            // The array itself is returned so that several Add calls can be chained.
            return this;
        }

        // -------- Hulp: JToken → .NET object --------
        private static object Wrap(JToken token)
        {
            if (token == null) return null;

            if (token is JObject obj)
                return new ClueJsonObject(obj);

            if (token is JArray arr)
                return new ClueJsonArray(arr);

            if (token is JValue val)
                return val.Value;

            return token.ToString();
        }

        // -------- foreach support --------
        public IEnumerator<object> GetEnumerator()
        {
            foreach (var item in _jArray)
                yield return Wrap(item);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal JArray GetJArray() => _jArray;
    }



    // Helper met publieke entrypoints
    public static class ClueJson2
    {
        /// <summary>
        /// Returns a ClueJsonObject for a JSON object and a ClueJsonArray for an array. A bare
        /// value is returned only when allowSimpleValue is true, otherwise null. Any parse error is
        /// logged and turned into null, so callers cannot tell bad JSON from a rejected simple
        /// value.
        /// </summary>
        public static object Parse(string json, bool allowSimpleValue = false)
        {
            try 
            { 
            writeToLogFile("ClueJson.Parse this is parse: " + json);
            JToken root = JToken.Parse(json);
            writeToLogFile("ClueJson.Parse this is token");
            writeToLogFile("ClueJson.Parse this is token: " + root.ToString());

            if (root is JObject obj)
                return new ClueJsonObject(obj);
            if (root is JArray arr)
                return new ClueJsonArray(arr);
            if (allowSimpleValue)
                return ((JValue)root).Value; // simple types
            return null;
        }
        catch (Exception ex)
            { 
            writeToLogFile("ClueJson.Parse error ex " + ex.Message);
            return null;
            }
        
        }

        /// <summary>
        /// Returns null when the file does not exist, when reading fails, or when the content is
        /// not an object or array. The lock is released before parsing, so parse time does not hold
        /// up other users of the file.
        /// </summary>
        public static object Load(string filePath)
        {
            if (!File.Exists(filePath))
            {
                writeToLogFile("ClueJson.Load noFile: " + filePath);
                return null;
            }

            try 
            { 
            if (LockFile.Lock(filePath)) 
                {
                var json = File.ReadAllText(filePath);
                LockFile.Unlock(filePath);
                return Parse(json);
                }

            else
                { 
                writeToLogFile("ERROR ClueJson.Load LockFile: " + filePath );
                return null;
                }
            }
        catch (Exception ex)
            {
            writeToLogFile("ERROR ClueJson.Load: " + filePath + "  " + ex.Message);
            return null;
            }
        }

        public static void writeToLogFile(string logMessage)
        {
            WelraNex.ClueLog.log(logMessage, WelraNex.ClueLogLevel._2_INFO, @"%temp%\cluejson.log", "", true);
        }

        /// <summary>
        /// Both factories return object, so the result is meant to be used through dynamic or cast
        /// to its wrapper type.
        /// </summary>
        public static object NewObject() =>
            new ClueJsonObject(new JObject());

        public static object NewArray() =>
            new ClueJsonArray(new JArray());
       
    }
}
