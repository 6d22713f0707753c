// Stand-in for the Microsoft.Live library's JSON reader and writer; the JSON work is handed on to
// Newtonsoft.Json.
namespace Microsoft.Live.Serialization
{
    using System;
    using System.Collections.Generic;
    using System.Dynamic;
    using System.IO;
    using System.Linq.Expressions;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// A JSON object: a dictionary that also answers dynamic member access, with null for a member
    /// it does not hold.
    /// </summary>
    public class JsonObject : Dictionary<string, object>, IDynamicMetaObjectProvider
    {
        public object GetMember(string name)
        {
            object value;
            return this.TryGetValue(name, out value) ? value : null;
        }

        public DynamicMetaObject GetMetaObject(Expression parameter)
        {
            return new MemberMeta(parameter, this);
        }

        private class MemberMeta : DynamicMetaObject
        {
            public MemberMeta(Expression parameter, JsonObject value)
                : base(parameter, BindingRestrictions.Empty, value)
            {
            }

            public override DynamicMetaObject BindGetMember(GetMemberBinder binder)
            {
                Expression self = Expression.Convert(this.Expression, typeof(JsonObject));
                Expression call = Expression.Call(self, typeof(JsonObject).GetMethod("GetMember"), Expression.Constant(binder.Name));
                return new DynamicMetaObject(call, BindingRestrictions.GetTypeRestriction(this.Expression, typeof(JsonObject)));
            }
        }
    }

    public class JsonReader : IDisposable
    {
        private readonly JsonTextReader reader;

        public JsonReader(string text)
        {
            this.reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None };
        }

        /// <summary>
        /// Reads one value and ignores what follows it. Objects come back as JsonObject, arrays as
        /// List&lt;object&gt;, whole numbers as int when they fit.
        /// </summary>
        public object ReadValue()
        {
            try
            {
                return Convert(JToken.ReadFrom(this.reader));
            }
            catch (JsonException e)
            {
                throw new FormatException(e.Message, e);
            }
        }

        private static object Convert(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    JsonObject obj = new JsonObject();
                    foreach (JProperty property in ((JObject)token).Properties())
                    {
                        obj[property.Name] = Convert(property.Value);
                    }
                    return obj;
                case JTokenType.Array:
                    List<object> list = new List<object>();
                    foreach (JToken item in (JArray)token)
                    {
                        list.Add(Convert(item));
                    }
                    return list;
                case JTokenType.Integer:
                    long number = token.Value<long>();
                    return (number >= int.MinValue && number <= int.MaxValue) ? (object)(int)number : number;
                default:
                    return ((JValue)token).Value;
            }
        }

        public void Dispose()
        {
            ((IDisposable)this.reader).Dispose();
        }
    }

    public class JsonWriter
    {
        private readonly TextWriter writer;

        public JsonWriter(TextWriter writer)
        {
            this.writer = writer;
        }

        public void WriteValue(object value)
        {
            this.writer.Write(JsonConvert.SerializeObject(value));
        }
    }
}
