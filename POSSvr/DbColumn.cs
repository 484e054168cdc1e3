/*
 * Holds the column and source metadata for a table schema, read from and written to JSON with
 * Newtonsoft. Each column flag is stored as a nullable object behind a bool property, so "not
 * given" stays separate from an explicit value. That lets Inherit fill only the unset fields of
 * one column from another. GetValue turns an incoming value into what is stored, using the
 * column's defaults, boolean strings and option aliases. DbSource resolves a table name and type
 * through an optional nested source, and the last three classes carry query filter, sort and
 * search terms.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using POSLib;
using System.Data.Common;

namespace POSSvr
{
    public class DbColumnReference
    {
        public string table;
        public string type;
    }

    public class DbColumn
    {
        /// <summary>
        /// -1 marks the position as unset, and Inherit relies on that; the field is left out of
        /// JSON.
        /// </summary>
        [Newtonsoft.Json.JsonIgnoreAttribute]
        public long pos = -1;

        public string name;
        public string mapTo;
        public string desc;
        public string type;
        public object defaultValue = null;

        /// <summary>
        /// Newtonsoft calls ShouldSerialize&lt;member&gt; by naming convention, so returning false
        /// keeps mapTo out of written JSON while still letting it be read in.
        /// </summary>
        public bool ShouldSerializemapTo() {
            return false;
        }
        /// <summary>
        /// The private object field is what JSON reads and writes, and null means the key was
        /// absent; the public property below supplies the default, here false.
        /// </summary>
        [JsonProperty]
        private object required = null;
        [JsonIgnoreAttribute]
        public bool Required
        {
            // The cast unboxes the stored value, so it must hold a boxed bool.
            get { return required != null ? (bool)required : false; }
            set { required = value; }
        }

        [JsonProperty]
        private object unique = null;
        [JsonIgnoreAttribute]
        public bool Unique
        {
            get { return unique != null ? (bool)unique : false; }
            set { unique = value; }
        }

        [JsonProperty]
        private object disabled = null;
        [JsonIgnoreAttribute]
        public bool Disabled
        {
            get { return disabled != null ? (bool)disabled : false; }
            set { disabled = value; }
        }

        [JsonProperty]
        private object edit = null;
        [JsonIgnoreAttribute]
        public bool Edit
        {
            // Edit, Select, Insert and Update default to true when unset, unlike the other flags.
            get { return edit != null ? (bool)edit : true; }
            set { edit = value; }
        }

        [JsonProperty]
        private object multi = null;
        [JsonIgnoreAttribute]
        public bool Multi
        {
            get { return multi != null ? (bool)multi : false; }
            set { multi = value; }
        }

        [JsonProperty]
        private object select = null;
        [JsonIgnoreAttribute]
        public bool Select
        {
            get { return select != null ? (bool)select : true; }
            set { select = value; }
        }

        [JsonProperty]
        private object insert = null;
        [JsonIgnoreAttribute]
        public bool Insert
        {
            get { return insert != null ? (bool)insert : true; }
            set { insert = value; }
        }

        [JsonProperty]
        private object update = null;
        [JsonIgnoreAttribute]
        public bool Update
        {
            get { return update != null ? (bool)update : true; }
            set { update = value; }
        }

        [JsonProperty]
        private object translate = null;
        [JsonIgnoreAttribute]
        public bool Translate
        {
            get { return translate != null ? (bool)translate : false; }
            set { translate = value; }
        }

        [JsonProperty]
        private object width = null;
        [JsonIgnoreAttribute]
        public float Width
        {
            // Convert.ToSingle is used because a JSON number in an object field arrives as a long
            // or double, which a direct float cast could not unbox; for example, 2 read as a long
            // gives 2f, and an unset width gives 1.
            get { return width != null? Convert.ToSingle(width):1; }
            set { width = value; }
        }

        public object min = null;
        public object max = null;
        public object maxlength = null;

        public string view = null;
        public string pattern = null;
        public string formType = null;
        public string trueValue = null;
        public string falseValue = null;

        public string[] options = null;
        /// <summary>
        /// optionsAlias maps an incoming value's text to the value to store; fillOptionsModel
        /// builds optionsModel as its reverse.
        /// </summary>
        public Dictionary<string, string> optionsAlias = null;
        public Dictionary<string, string> optionsModel = null;

        public DbColumnReference references = null;

        /// <summary>
        /// Fields already set on this column win, and only null fields (or pos -1) take the
        /// extender's values. Flags copy the raw nullable field, so an unset flag on both sides
        /// stays null and its property default still applies.
        /// </summary>
        internal void Inherit(DbColumn extender){
            if (pos == -1) pos = extender.pos;
            if (name == null) name  = extender.name;
            if (mapTo == null) mapTo  = extender.mapTo;
            if (desc == null) desc  = extender.desc;
            if (type == null) type  = extender.type;

            if (defaultValue == null) defaultValue  = extender.defaultValue;

            if (required == null) required  = extender.required;
            if (unique == null) unique  = extender.unique;
            if (disabled == null) disabled  = extender.disabled;
            if (edit == null) edit  = extender.edit;
            if (multi == null) multi  = extender.multi;
            if (select == null) select  = extender.select;
            if (insert == null) insert  = extender.insert;
            if (update == null) update  = extender.update;
            if (translate == null) translate  = extender.translate;
            if (width == null) width  = extender.width;

            if (min == null) min  = extender.min;
            if (max == null) max  = extender.max;
            if (maxlength == null) maxlength  = extender.maxlength;

            if (view == null) view  = extender.view;
            if (formType == null) formType  = extender.formType;

            if (trueValue == null) trueValue  = extender.trueValue;
            if (falseValue == null) falseValue  = extender.falseValue;

            if (options == null) options  = extender.options;
            if (references == null) references  = extender.references;
            if (pattern == null) pattern  = extender.pattern;
        }

        /// <summary>
        /// Branches run in order and only one applies: a null value takes defaultValue; a bool
        /// takes the configured true/false strings when trueValue is set; otherwise the alias map
        /// applies. Any JValue left after that, including a JValue default, is unwrapped to its raw
        /// value.
        /// </summary>
        internal object GetValue(dynamic value){      
            if(value == null){
                if(defaultValue != null){
                    value = defaultValue;
                }
            } else if(trueValue != null && ( value is bool || (value is JValue && value.Value is bool) ) ){
                // With trueValue "'Y'", true returns Y with the quotes trimmed; false with no
                // falseValue returns an empty string.
                return DbItem.IsTrue(value)?trueValue.Trim('\''):(falseValue!=null?falseValue.Trim('\''):"");
            } else if(optionsAlias != null){
                // A value with no alias entry is still replaced by its string form, so 5 becomes
                // "5".
                value = optionsAlias.ContainsKey(value.ToString())?optionsAlias[value.ToString()]:value.ToString();
            }

            if(value is JValue){
                value = ((JValue)value).Value;
            }
            
            return value;
        }

        /// <summary>
        /// Duplicate alias targets keep whichever key is enumerated last. If optionsAlias is null,
        /// optionsModel is left as it was.
        /// </summary>
        internal void fillOptionsModel(){
            if(optionsAlias != null){
                optionsModel = new Dictionary<string, string>();
                foreach(KeyValuePair<string,string> optionAlias in optionsAlias){
                    optionsModel[optionAlias.Value] = optionAlias.Key;
                }
            }
        }

        /// <summary>
        /// defaultValue must be non-null here, since ToString is called on it directly.
        /// </summary>
        public bool IsNowDate(){
            return defaultValue.ToString() == "NOW()" || defaultValue.ToString() == "CURRENT_TIMESTAMP";                    
        }

    }

    public class DbExtraColumn : DbColumn{
        public string param;
        public string paramType;
    }

    public class DbSource
    {
        public string type;
        public string name;
        public string assembly;
        public string name_space;

        public string extends;
        public string main;

        public DbSource source;

        /// <summary>
        /// A nested source overrides this source's name, so name "v_items" with source.name "items"
        /// returns "items".
        /// </summary>
        public string getTable(){
            string dbTable = name;
            if(source != null){
                dbTable = source.name;
            }
            return dbTable;
        }

        public string getType(){
            if(source != null){
                return source.type;
            }
            return type;
        }

        /// <summary>
        /// Unlike getType, this prefers the source's own type over the nested one, and it throws
        /// when neither is set.
        /// </summary>
        internal string getBaseType(){
            if(type != null){
                return type;
            }
            if(source != null){
                return source.type;
            }
            throw new Exception("getBaseType: type not defined");
        }
    }

    public class DbCondition{
        public string field;
        public string op;
        public object value;
        public string valueType;
        public string defaultValue;
        public DbCondition(){}
        /// <summary>
        /// valueType and defaultValue are left null by this constructor.
        /// </summary>
        public DbCondition(string field, string op, object value){
            this.field = field;
            this.op = op;
            this.value = value;
        }
    }

    public class DbSort{
        public string field;
        public string direction;
        public DbSort(string field, string direction="ASC"){
            this.field = field;
            this.direction = direction;
        }
    }

    public class DbSearch{
        public string field;
        public string op;
        public string pattern;
        public DbSearch(string field, string operation, string pattern){
            this.field = field;
            this.op = operation;
            this.pattern = pattern;
        }
    }
}
