/*
 * Wraps one SharePoint column (SPField) for replication. It captures the column's internal name,
 * title, type, group, schema XML and one item value, saves and loads them as XML, and creates or
 * updates the column on a target web or list. For a calculated column, the columns its formula
 * references are captured into Fields. Before a column is added or updated, ProcessXMLSchema
 * rewrites the formula's references and argument separators into _updateXMLSchema, which XMLSchema
 * then returns in place of the captured schema. The FindField overloads cache the resolved SPField
 * in _spField, and SetContext must run before SetWSSField or GetWSSField because both read the
 * list item it stores.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Microsoft.SharePoint;
using Brabefen.Connections;
using Brabefen.Replicator.Entities;
using Brabefen.EntityOperations.SOM.Utilities;
using Brabefen.EntityOperations.SOM.FieldTypes;
using Brabefen.Replicator;
using Brabefen.Entities;

namespace Brabefen.EntityOperations.SOM.FieldTypes {
	[Serializable]
	public partial class Field : EntityBase,
		ISetContext,
		IComparable,
		IMetadataEntity {
		/// <summary>
		/// Matched case-insensitively against attribute names in mergeAttributes, so a title
		/// difference can be skipped when IgnoreColumnTitleChanges is set.
		/// </summary>
		private const string DISPLAYNAME = "DisplayName";
		/// <summary>
		/// Compared with the parent list's BaseTemplate in SetWSSField; on lists with this
		/// template, values are written only to a resolved column that is not read-only.
		/// </summary>
		private const int LIST_TEMPLATE_EXTERNAL = 600;
		/// <summary>
		/// Columns referenced by a calculated column's formula, each held as a Field. Filled by
		/// saveFields or LoadXML; while it is null, ProcessXMLSchema leaves the schema untouched.
		/// </summary>
		public ArrayList Fields {get;set;}
		protected string _internalName = "";
		public SPFieldType FieldType {get;set;}
		protected string _groupName = string.Empty;
		protected string _title = "";
		protected string _xmlSchema = string.Empty;
		[NonSerialized]
		protected string _updateXMLSchema = string.Empty;
		public object _value;
		private bool _readOnly = false;
		private bool _isSiteColumn = false;
		private bool _containsMultipleValues = false;
		private bool _ignoreColumnTitleChanges = false;
		[NonSerialized]
		private object _valueInternal;
		[NonSerialized]
		private ReplicatorWebEntity _web;
		[NonSerialized]
		private IConnection _connection;
		[NonSerialized]
		private SPListItemVersion _itemVersion;
		[NonSerialized]
		private SPListItem _item;
		[NonSerialized]
		protected IEntityOperationHost _operationsHost;
		[NonSerialized]
		protected object _valueAsObject = null;
		/// <summary>
		/// Cached column resolved by the constructor or by the first successful FindField call;
		/// later lookups return it without searching.
		/// </summary>
		[NonSerialized]
		protected SPField _spField = null;

		public Field()
			: base() {}

		public virtual void Delete(ReplicatorListEntity List) {
			List.GetFields().Delete(InternalName);
		}

		/// <summary>
		/// The schema is captured only when CaptureSchema is true, and only calculated columns also
		/// capture their referenced columns through saveFields.
		/// </summary>
		public Field(IConnection Connection, ReplicatorWebEntity Web, SPField SPField, SPListItemVersion ItemVersion, bool CaptureSchema)
			: base() {
			_connection = Connection;
			_web = Web;
			_spField = SPField;
			this.InternalName = SPField.InternalName;
			this.Title = SPField.Title;
			this.FieldType = SPField.Type;
			this.ReadOnly = SPField.ReadOnlyField;
			this.GroupName = SPField.Group;
			if (CaptureSchema) {
				_xmlSchema = SPField.SchemaXml;
				if (SPField.Type == SPFieldType.Calculated)
					saveFields(Connection, Web, SPField);
			}
			// A missing ItemVersion, a missing column or a null value throws here and is
			// swallowed, which leaves _value null.
			try {
				_value = ItemVersion[SPField.InternalName].ToString();
			} catch {
			}
		}

		public override string EntityName {
			get {
				// The first read with an empty name stores the current Title, so later Title
				// changes do not change EntityName.
				if (string.IsNullOrEmpty(base.EntityName))
					base.EntityName = Title;

				return base.EntityName;
			} set {
				base.EntityName = value;
			}
		}

		public virtual string Title {
			get {
				return _title;
			} set {
				_title = value;
			}
		}
		public virtual string InternalName {
			get {
				return _internalName;
			} set {
				_internalName = value;
			}
		}
		public virtual string GroupName {
			get {
				return _groupName;
			} set {
				_groupName = value;
			}
		}
		public virtual bool ReadOnly {
			get {
				return _readOnly;
			} set {
				_readOnly = value;
			}
		}
		/// <summary>
		/// Integer view of FieldType that SaveToXML writes and LoadXML parses back.
		/// </summary>
		public virtual int MetadataType {
			get { return (int)this.FieldType; }
			set { this.FieldType = (SPFieldType)value; }
		}
		public virtual object Value {
			get {
				return _value;
			} set {
				_value = value;
			}
		}
		/// <summary>
		/// True when a column with this internal name or title exists on the web or one of its
		/// parent webs and its group equals GroupName. Any error yields the last cached result, and
		/// once the result has been true it stays true because _isSiteColumn is never reset.
		/// </summary>
		public bool IsSiteColumn {
			get {
				try {
					if (this.GroupName.Length > 0) {
						SPField fi = null;
						try {
							fi = findSiteColumn(this.Web.GetSPWeb(), this.Title);
						} catch {
						}
						if (fi != null) {
							if (fi.Group == GroupName) {
								_isSiteColumn = true;
							}
						}
					}
				} catch {
				}
				return _isSiteColumn;
			}
		}
		public bool ContainsMultipleValues {
			get {
				return _containsMultipleValues;
			}
			set { _containsMultipleValues = value; }
		}
		public bool IgnoreColumnTitleChanges {
			get {
				return _ignoreColumnTitleChanges;
			}
			set { _ignoreColumnTitleChanges = value; }
		}

		/// <summary>
		/// The setter writes only _xmlSchema, so while _updateXMLSchema is non-empty the getter
		/// does not return the value just set.
		/// </summary>
		public virtual string XMLSchema {
			get {
				if (_updateXMLSchema == null || _updateXMLSchema == string.Empty)
					return _xmlSchema;
				return _updateXMLSchema;
			}
			set {
				_xmlSchema = value;
			}
		}

		/// <summary>
		/// Runs only for columns with captured references. It requires the schema to contain a
		/// Formula element and takes the first one. Each reference is resolved on the target list,
		/// or on the web when List is null; an unresolved reference throws a critical
		/// ReplicatorException. Rewritten FieldRef names and the formula go to _updateXMLSchema.
		/// </summary>
		public virtual void ProcessXMLSchema(SPWeb Web, ReplicatorListEntity List) {
			if (Fields != null) {
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(XMLSchema);
				XmlNode formulaNode = doc.GetElementsByTagName("Formula")[0];
				string formula = formulaNode.InnerText;

				// Fields is an ArrayList, so this cast only reads its Count; an empty list skips
				// straight to the separator pass.
				if (((System.Collections.ICollection)(this.Fields)).Count > 0)
				{
					foreach (object o in this.Fields)
					{
						Field f = (Field)o;
						SPField field = null;
						if (List != null)
							field = f.FindField(List);
						else
							field = f.FindField(Web);
						if (field == null)
							throw new ReplicatorException(ResourceText.GetString("UNABLE_TO_ADD_CALCULATED_COLUMN", new object[] { f.Title }), ReplicatorException.Level.Critical);

						// The reference's name on the target differs from the captured one, so the
						// matching FieldRef is renamed; this assumes Name is that element's first
						// attribute.
						if (field.InternalName != f.Name)
						{
							doc.SelectSingleNode("//Field/FieldRefs/FieldRef[@Name='" + f.Name + "']").Attributes[0].Value = field.InternalName;
						}

						string fieldName = field.Title;
						bool isInternalName = false;
						// A grouped column without a parent list is a web-level column; it is
						// referenced in the formula by its unbracketed internal name, and every
						// other column by its bracketed title.
						if (!string.IsNullOrEmpty(field.Group))
						{
							if (field.ParentList == null)
							{
								fieldName = field.InternalName;
								isInternalName = true;
							}
						}

						formula = correctFormula(Web, formula, f.Name, fieldName,isInternalName);
					}
				}

				// Any failure while converting separators becomes a ReplicatorException that
				// carries the formula text.
				try {
					formula = correctFormulaParameterSeperator(Web, formula);
				} catch {
					throw new Brabefen.Replicator.ReplicatorException(ResourceText.GetString("ERROR_PARSING_FORMULA", new object[] { formula }), true, true);
				}
				formulaNode.InnerText = formula;
				// Stored so that XMLSchema, addFieldAsXml and UpdateField use the rewritten
				// schema.
				_updateXMLSchema = doc.OuterXml;
			}
		}

		/// <summary>
		/// Converts argument separators to the target web's convention: ';' when the web's decimal
		/// separator is a comma, otherwise ','. Outside quoted text, both ',' and ';' are replaced;
		/// inside it, they are kept. For example, with a comma decimal separator,
		/// =IF(A&gt;1,"a,b",2) becomes =IF(A&gt;1;"a,b";2).
		/// </summary>
		private static string correctFormulaParameterSeperator(SPWeb Web, string formula){
			string result = string.Empty;
			bool inText = false;
			char regsep = ',';
			
			if(Web.RegionalSettings.DecimalSeparator == ",")
				regsep = ';';

			for(int i=0;i<formula.Length;i++){
				char c = formula[i];
				if(! char.IsLetterOrDigit(c) && c!='_'){
					if(c=='('){
						result += c.ToString();
						continue;
					}
					// A doubled quote inside text is an escaped quote: both characters are copied
					// and the text continues.
					if(c=='\"'){
						if(!inText)	{
							inText =true;
							result += c.ToString();
							continue;
						}else{
							try	{
								// On a closing quote that ends the formula, i+1 is out of range;
								// the catch appends the quote and stops the loop.
								if(formula[i+1]=='\"'){
									result +="\"\"";
									i++;
									continue;
								}else{
									inText = false;
									result += c.ToString();
									continue;
								}
							}catch{
								inText = false;
								result += c.ToString();
								break;
							}
						}
					}
					if(c==',' || c==';') 
						if(!inText)
							result += regsep.ToString();
						else
							result += c.ToString();
					else
						result += c.ToString();
				}else{
					result += c.ToString();
				}
			}
			return result;
		}

		/// <summary>
		/// Splits the formula into runs of letters, digits and underscores. A run followed by '('
		/// is a function name and is kept as is. Every other run goes to matchToken, and separators
		/// are copied unchanged. For example, with old name Price and new title Unit Price,
		/// =Price*2 becomes =[Unit Price]*2.
		/// </summary>
		private static string correctFormula(SPWeb Web, 
			string formula,
			string oldFieldName,
			string newFieldName, bool isInternalName) {
			string result = string.Empty;
			string token = string.Empty;
			string input = formula;
			for (int i = 0; i < input.Length; i++) {
				char c = input[i];
				if (!Char.IsLetterOrDigit(c) && c != '_') {
					if (c == '(') {
						//function found
						result += token;
					} else {
						//field or error
						result += matchToken(oldFieldName, newFieldName, token, isInternalName);
					}
					result += c.ToString();
					token = string.Empty;
				} else
					token += c.ToString();
			}
			// A run at the very end of the formula has no following separator, so it is matched
			// here.
			if (token != string.Empty)
				result += matchToken(oldFieldName, newFieldName, token, isInternalName);
			return result;
		}

		/// <summary>
		/// The comparison is exact and case-sensitive; only a token equal to oldFieldName is
		/// replaced.
		/// </summary>
		private static string matchToken(string oldFieldName, string newFieldName, string token, bool isInternalName) {
			string result = string.Empty;
			if (token == oldFieldName) {
				if(!isInternalName)
					result = "[" + newFieldName + "]";
				else
					result = newFieldName;
			} else
				result = token;
			return result;
		}

		/// <summary>
		/// Casts Value directly, so a Value that is not a string throws InvalidCastException, and a
		/// null Value yields null.
		/// </summary>
		public static implicit operator String(Field Field) {
			return (string)Field.Value;
		}

		public string Name {
			get {
				return this.InternalName;
			}
		}

		public ReplicatorWebEntity Web {
			get { return _web; }
		}

		public IConnection Connection {
			get { return _connection; }
		}

		public SPListItemVersion ItemVersion {
			get { return _itemVersion; }
		}

		public SPListItem Item {
			get { return _item; }
		}

		public IEntityOperationHost OperationsHost {
			get { return _operationsHost; }
		}

		public virtual object ValueAsObject {
			get {
				return _valueAsObject;
			}
		}

		public SPField SPField {
			get { return _spField; }
		}

		/// <summary>
		/// Builds a query fragment. For example, operator Eq, field Title, type Text and rule value
		/// A&amp;B give &lt;Eq&gt;&lt;FieldRef Name='Title' /&gt;&lt;Value
		/// Type='Text'&gt;A&amp;amp;B&lt;/Value&gt;&lt;/Eq&gt;. Only the value is XML-escaped; the
		/// operator, field name and type are inserted as given.
		/// </summary>
		public virtual string SPQueryRuleValue(string SPQueryOperator, string FieldNameForComparison, string FieldTypeForComparison) {
			string result = string.Empty;
			string stringValue = RuleValue != null ? System.Security.SecurityElement.Escape(RuleValue.ToString()) : string.Empty;
			result = string.Format("<{0}>", SPQueryOperator) + string.Format("<FieldRef Name='{0}' />", FieldNameForComparison) + string.Format("<Value Type='{0}'>{1}</Value>", FieldTypeForComparison, stringValue) + string.Format("</{0}>", SPQueryOperator);
			return result;
		}

		/// <summary>
		/// Same as Value here; CompareTo and SPQueryRuleValue read the value through this
		/// overridable member.
		/// </summary>
		public virtual object RuleValue {
			get { return _value; }
		}

		/// <summary>
		/// Existing [[ and ]] are first escaped with a backslash. The regex split uses a capturing
		/// group, so the ms-wikilink anchors under the encoded root folder URL stay in the array
		/// between the plain text pieces. Each anchor becomes [[target]], or [[target|display]]
		/// when the texts differ. The target is URL-decoded and then HTML-encoded; for example, a
		/// link to Home%20Page.aspx shown as Home Page becomes [[Home Page]].
		/// </summary>
		private string ConvertHtmlLinkToWikiLink(string htmlBlock, string urlToRootFolder) {
			StringBuilder wikiBlock = new StringBuilder();
			htmlBlock = htmlBlock.Replace("[[", "\\[[");
			htmlBlock = htmlBlock.Replace("]]", "\\]]");
			string urlToRootFolderEscaped = System.Text.RegularExpressions.Regex.Escape(Microsoft.SharePoint.Utilities.SPHttpUtility.UrlPathEncode(urlToRootFolder, true));
			string[] matches = System.Text.RegularExpressions.Regex.Split(htmlBlock, @"(<a class=ms-wikilink href=""" + urlToRootFolderEscaped + @"/.*?.aspx"">.*?</a>)");
			foreach (string theMatch in matches) {
				System.Text.RegularExpressions.Match matchResult = System.Text.RegularExpressions.Regex.Match(theMatch, @"<a class=ms-wikilink href=""" + urlToRootFolderEscaped + @"/(?<target>.*?).aspx"">(?<display>.*?)</a>");
				if (!matchResult.Success) {
					wikiBlock.Append(theMatch);
				} else {
					string target = Microsoft.SharePoint.Utilities.SPHttpUtility.HtmlEncode(
													Microsoft.SharePoint.Utilities.SPHttpUtility.UrlPathDecode(
														matchResult.Groups["target"].Value, true
													)
												);
					string display = matchResult.Groups["display"].Value;
					wikiBlock.Append("[[");
					wikiBlock.Append(target);
					if (!target.Equals(display)) {
						wikiBlock.Append('|');
						wikiBlock.Append(display);
					}
					wikiBlock.Append("]]");
				}
			}
			return wikiBlock.ToString();
		}

		/// <summary>
		/// Referenced names are resolved in the parent list's columns when the column belongs to a
		/// list, otherwise in the web's columns, and each is wrapped through FieldFactory.Create.
		/// Duplicate references are added only once.
		/// </summary>
		private void saveFields(IConnection Connection, ReplicatorWebEntity Web, SPField Field) {
			SPFieldCollection c = Web.GetSPWeb().Fields;
			if (Field.ParentList != null)
				c = Field.ParentList.Fields;
			Fields = new ArrayList();
			if (Field.FieldReferences != null) {
				foreach (string f in Field.FieldReferences) {
					SPField fi = c.GetFieldByInternalName(f);
					Field field = FieldFactory.Create(Connection, Web, fi);
					if (!checkExistsInArray(Fields, field)) {
						Fields.Add(field);
					}
				}
			}
		}
		/// <summary>
		/// Linear scan that matches on InternalName.
		/// </summary>
		private bool checkExistsInArray(ArrayList fields, Field field) {
			bool result = false;
			foreach (object o in fields) {
				Field f = (Field)o;
				if (f.InternalName == field.InternalName) {
					result = true;
					break;
				}
			}
			return result;
		}

		/// <summary>
		/// Tries the internal name first, then GetField with the given name. Each failure is
		/// swallowed, so the result is null when neither lookup finds the column.
		/// </summary>
		public static SPField FindField(ReplicatorListEntity List, string ColumnName) {
			SPField result = null;
			try {
				result = List.GetFields().GetFieldByInternalName(ColumnName);
			} catch {
			}
			if (result == null) {
				try {
					result = List.GetFields().GetField(ColumnName);
				} catch {
				}
			}
			return result;
		}

		/// <summary>
		/// A missing column makes GetFieldByInternalName throw; the catch then adds a Text column
		/// under FieldName and fetches it again. The xmlSchema argument is not read.
		/// </summary>
		public static void AddField(ReplicatorListEntity List, string FieldName, bool Hidden, bool ReadOnly, string xmlSchema) {
			SPField f = null;
			SPList list = List.GetSPList();
			try {
				f = list.Fields.GetFieldByInternalName(FieldName);
			} catch {
				if (f == null) {
					list.Fields.Add(FieldName, SPFieldType.Text, false);
					f = list.Fields.GetFieldByInternalName(FieldName);
				}
			}
			if (f != null) {
				bool canSetHidden = true;
				// Hidden can be set only when CanToggleHidden is true. The non-public
				// SetFieldBoolValue is invoked through reflection to enable it; if that fails,
				// Hidden is left as it is while ReadOnly is still applied.
				if (!f.CanToggleHidden) {
					try {
						f.GetType().GetMethod("SetFieldBoolValue", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(f, new object[] { "CanToggleHidden", true });
					} catch {
						canSetHidden = false;
					}
				}
				f.ReadOnlyField = ReadOnly;
				if (canSetHidden)
					f.Hidden = Hidden;
				f.Update();
			}
		}

		/// <summary>
		/// Reopens the web by its server-relative URL and re-reads the column from its list by ID,
		/// or from the web's columns. UpdateField uses this copy when setting SchemaXml on the
		/// original object throws.
		/// </summary>
		public static SPField GetFreshCopy(SPWeb spWeb, SPField field) {
			SPField result = null;
			SPWeb realTargetWeb = null;
			using (realTargetWeb = spWeb.Site.OpenWeb(spWeb.ServerRelativeUrl)){
				if(field.ParentList != null)
					result = realTargetWeb.Lists[field.ParentList.ID].Fields.GetFieldByInternalName(field.InternalName);
				else
					result = realTargetWeb.Fields.GetFieldByInternalName(field.InternalName);
			}
			return result;
		}

		/// <summary>
		/// Removes only the root element's Version attribute and writes the reserialized schema
		/// back through the ref argument.
		/// </summary>
		public static void RemoveVersionAttrib(ref string SchemaXML) {
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(SchemaXML);
			XmlElement fieldElement = doc.DocumentElement;
			try {
				XmlAttribute xa = fieldElement.Attributes["Version"];
				if (xa != null)
					fieldElement.Attributes.Remove(xa);
			} catch {
			}
			SchemaXML = doc.OuterXml;
		}

		/// <summary>
		/// False when no SPField has been resolved; otherwise an ordinal, case-sensitive match.
		/// </summary>
		internal static bool MatchOnInternalName(Field field, string internalName)
		{
			return field._spField != null && field._spField.InternalName.Equals(internalName);
		}

		/// <summary>
		/// Dispatches on the exact runtime type. A list item or workflow task is stored as Item,
		/// and the web entity is fetched by the repository id "siteId;webId;" followed by an empty
		/// GUID. A web entity is used directly. Any other context is cast to SPList, which throws
		/// for other types. Because the check is exact, other SPListItem subclasses reach the
		/// SPList cast.
		/// </summary>
		public virtual void SetContext(IConnection Connection, object Context, IEntityOperationHost OperationsHost) {
			_operationsHost = OperationsHost;
			if (Context.GetType() == typeof(SPListItem) || Context.GetType() == typeof(Microsoft.SharePoint.Workflow.SPWorkflowTask)) {
				_item = (SPListItem)Context;
				string webid = string.Format("{0};{1};{2}", _item.ParentList.ParentWeb.Site.ID, _item.ParentList.ParentWeb.ID, Guid.Empty);
				
				_web = (ReplicatorWebEntity)Connection.FetchEntityByRepositoryId(webid, false);
			} else if (Context.GetType() == typeof(ReplicatorWebEntity)) {
				_web = (ReplicatorWebEntity)Context;
			} else {
				SPList list = (SPList)Context;
				string webid = string.Format("{0};{1};{2}", list.ParentWeb.Site.ID, list.ParentWeb.ID, Guid.Empty);
				_web = (ReplicatorWebEntity)Connection.FetchEntityByRepositoryId(webid, false);
			}
			_connection = Connection;
		}

		/// <summary>
		/// Requires SetContext with a list item. It only assigns the item's indexer; the item is
		/// not updated here. Nothing is written when the column cannot be resolved.
		/// </summary>
		public virtual void SetWSSField() {
			if (_valueInternal == null)
				setValueInternal(this.Value);
			SPField f = null;
			// Wraps the item's parent list so that the instance FindField can search it; a cached
			// _spField short-circuits the search.
			ReplicatorListEntity list = new ReplicatorListEntity();
			list.SetSPList(null, Item.ParentList);
			f = this.FindField(list);
			bool okToProceed = true;
			if (Field.LIST_TEMPLATE_EXTERNAL== (int)Item.ParentList.BaseTemplate) {
				okToProceed = f != null && !f.ReadOnlyField;
			}
			if (f != null && okToProceed) {
				Item[f.InternalName] = _valueInternal;
			}
		}

		/// <summary>
		/// Assumes the column resolves; a null result from FindField makes the indexer access
		/// throw.
		/// </summary>
		public object GetWSSField() {
			SPField f = null;
			ReplicatorListEntity list = new ReplicatorListEntity();
			list.SetSPList(null, Item.ParentList);
			f = this.FindField(list);
			return Item[f.InternalName];
		}

		internal void setValueInternal(object ValueInternal) {
			_valueInternal = ValueInternal;
		}

		public void SetValue(object Value) {
			_value = Value;
		}

		/// <summary>
		/// Resolves by internal name first. A column found only by title is kept only when its type
		/// and group both match; otherwise FindByTitle repeats the same check and yields null. A
		/// null result is not cached, so the next call searches again.
		/// </summary>
		public SPField FindField(ReplicatorListEntity List) {
			if (_spField == null) {
				try {
					_spField = List.GetFields().GetFieldByInternalName(this.InternalName);
				} catch {
				}
				if (_spField == null) {
					try {
						_spField = List.GetFields().GetField(this.Title);
					} catch {
					}
					if (_spField != null) {
						if ((_spField.Type != this.FieldType || this.GroupName != _spField.Group)) {
							_spField = FindByTitle(List);
						}
					}
				}
			}
			return _spField;
		}

		/// <summary>
		/// Looks up by title through the collection indexer, rejecting a column whose type or group
		/// differs from this one.
		/// </summary>
		private SPField FindByTitle(ReplicatorListEntity List) {
			SPField testField = null;
			try {
				testField = List.GetFields()[this.Title];
			} catch {
			}
			if (testField != null)
				if (testField.Type != this.FieldType || this.GroupName != testField.Group)
					testField = null;
			return testField;
		}

		public SPField FindField(ReplicatorWebEntity Web) {
			return FindField(Web.GetSPWeb());
		}

		/// <summary>
		/// Same order as the list overload, but a column found by title is checked only against the
		/// type, not the group.
		/// </summary>
		public SPField FindField(SPWeb Web) {
			if (_spField == null) {
				try {
					_spField = Web.Fields.GetFieldByInternalName(this.InternalName);
				} catch {
				}
				if (_spField == null) {
					try {
						_spField = Web.Fields.GetField(this.Title);
					} catch {
					}
					if (_spField != null) {
						if (_spField.Type != this.FieldType) {
							_spField = null;
						}
					}
				}
			}
			return _spField;
		}

		/// <summary>
		/// Searches this web by internal name, then by the FieldName title, then recurses into
		/// ParentWeb. The recursion ends at the root, where ParentWeb is null and the result is
		/// null.
		/// </summary>
		private SPField findSiteColumn(SPWeb Web, string FieldName) {
			if (Web == null)
				return null;
			SPField result = null;

			try {
				result = Web.Fields.GetFieldByInternalName(this.InternalName);
			} catch {
			}

			try {
				if (result == null) {
					result = Web.Fields[FieldName];
				}
			} catch {
			}

			if (result == null) {
				return findSiteColumn(Web.ParentWeb, FieldName);
			}
			return result;
		}

		private void addFieldAsXml(SPFieldCollection Fields) {
			// The replacement text equals the search text, so this copies the current effective
			// schema into _updateXMLSchema unchanged.
			_updateXMLSchema = XMLSchema.Replace(@"DisplayName=""" + Title + @"""", @"DisplayName=""" + Title + @"""");
			string schema = XMLSchema;
			// A schema that fails to parse keeps its Version attribute and is still passed to
			// AddFieldAsXml.
			try {
				RemoveVersionAttrib(ref schema);
			} catch {
			}
			// AddFieldInternalNameHint makes the schema's Name the preferred internal name. The
			// re-fetch by InternalName then throws if the column was created under a different
			// internal name.
			Fields.AddFieldAsXml(schema, false, SPAddFieldOptions.AddFieldInternalNameHint);
			Fields.GetFieldByInternalName(this.InternalName).Update();
		}

		/// <summary>
		/// Applies the desired attributes and body onto an existing column's schema. Missing
		/// attributes are added, and values that differ case-insensitively are replaced, except
		/// DisplayName when title changes are ignored. Existing attributes absent from the desired
		/// set are removed unless listed in _omitAttributes. For example, if the existing schema
		/// has ColName and Required="FALSE" and the desired set has Required="TRUE", Required is
		/// changed and ColName stays. UpdateNeeded is true when any change was made.
		/// </summary>
		private string mergeAttributes(string SchemaXML, Hashtable Attributes, string fieldBody, out bool UpdateNeeded) {
			UpdateNeeded = false;
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(SchemaXML);
			XmlElement fieldElement = doc.DocumentElement;

			ArrayList unmatchedAttributes = new ArrayList();
			foreach (XmlAttribute existingAttribute in fieldElement.Attributes) {
				bool AddAttrib = true;
				foreach (string s in _omitAttributes) {
					if (s.ToUpper() == existingAttribute.Name.ToUpper()) {
						AddAttrib = false;
						break;
					}
				}
				if (AddAttrib)
					unmatchedAttributes.Add(existingAttribute.Name);
			}
			foreach (DictionaryEntry d in Attributes) {
				XmlAttribute xa = fieldElement.Attributes[d.Key.ToString()];
				if (xa == null) {
					fieldElement.SetAttribute(d.Key.ToString(), d.Value.ToString());
					UpdateNeeded = true;
				} else {
					if (xa.Value.ToUpper() != d.Value.ToString().ToUpper()) {
						bool willUpdate = true;
						if (d.Key.ToString().ToUpper() == DISPLAYNAME.ToUpper() && this.IgnoreColumnTitleChanges) {
							willUpdate = false;
						}
						if (willUpdate) {
							xa.Value = d.Value.ToString();
							UpdateNeeded = true;
						}
					}
					// Attributes present in the desired set are never removed in the pass below.
					unmatchedAttributes.Remove(xa.Name);
				}
			}
			foreach (string s in unmatchedAttributes) {
				XmlAttribute xa = fieldElement.Attributes[s];
				if (xa != null) {
					fieldElement.Attributes.Remove(xa);
					UpdateNeeded = true;
				}
			}

			// Version is always dropped, even though _omitAttributes shields it from the removal
			// pass.
			try {
				XmlAttribute xa = fieldElement.Attributes["Version"];
				if (xa != null) {
					fieldElement.Attributes.Remove(xa);
					UpdateNeeded = true;
				}
			} catch {
			}

			// The body is compared case-insensitively and replaced as a whole when it differs.
			if (fieldElement.InnerXml.ToUpper() != fieldBody.ToUpper()) {
				fieldElement.InnerXml = fieldBody;
				UpdateNeeded = true;
			}

			return doc.OuterXml;
		}
		/// <summary>
		/// Returns the root element's attributes, minus those in _omitAttributes, with the inner
		/// XML as FieldBody; mergeAttributes consumes both.
		/// </summary>
		private Hashtable enumerateAttributes(string SchemaXML, out string FieldBody) {
			FieldBody = string.Empty;
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(SchemaXML);
			XmlElement fieldElement = doc.DocumentElement;
			FieldBody = fieldElement.InnerXml;
			Hashtable result = new Hashtable();
			foreach (XmlAttribute xa in fieldElement.Attributes) {
				bool AddAttrib = true;
				foreach (string s in _omitAttributes) {
					if (s.ToUpper() == xa.Name.ToUpper()) {
						AddAttrib = false;
						break;
					}
				}
				if (AddAttrib)
					result.Add(xa.Name, xa.Value);
			}
			return result;
		}

		/// <summary>
		/// Flips Hidden on the cached column and does nothing when none is cached. Unlike the
		/// static AddField, a failure of the reflection call here propagates.
		/// </summary>
		public void ToggleVisibility() {
			if (_spField != null) {
				if (!_spField.CanToggleHidden) {
					_spField.GetType().GetMethod("SetFieldBoolValue", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(_spField, new object[] { "CanToggleHidden", true });
				}
				_spField.Hidden = !_spField.Hidden;
				_spField.Update();
			}
		}

		/// <summary>
		/// Only adds the column when the web has none matching. References resolve on the web
		/// because List is null. Errors are logged with the web URL and schema rather than thrown.
		/// </summary>
		public virtual void AddField(ReplicatorWebEntity Web) {
			SPField f = null;
			try {
				f = FindField(Web);
			} catch {
			}
			if (f == null) {
				try {
					ProcessXMLSchema(Web.GetSPWeb(), null);
					addFieldAsXml(Web.GetSPWeb().Fields);
				} catch (Exception ex) {
					string output = string.Empty;
					output = "WEB URL=" + Web.Url;
					output += Environment.NewLine;
					output += XMLSchema;
					ReplicatorException.LogException(ex, output);
				}
			}
		}

		public virtual void UpdateField(SPField field) {
			UpdateField(null, field);
		}

		/// <summary>
		/// The schema is processed first, so both the comparison and the merge use the rewritten
		/// formula. Web must already be set. A case-insensitive match of the whole schema skips the
		/// merge, and a failure on the fresh copy propagates.
		/// </summary>
		public virtual void UpdateField(ReplicatorListEntity List, SPField field) {
			ProcessXMLSchema(Web.GetSPWeb(), List);
			if (field.SchemaXml.ToUpper() != XMLSchema.ToUpper()) {
				bool UpdateNeeded = false;
				string mergedSchema = string.Empty;
				string fieldBody = string.Empty;
				Hashtable Attributes = enumerateAttributes(XMLSchema, out fieldBody);
				mergedSchema = mergeAttributes(field.SchemaXml, Attributes, fieldBody, out UpdateNeeded);

				if (UpdateNeeded) {
					bool failed = false;
					try {
						field.SchemaXml = mergedSchema;
					} catch {
						failed = true;
					}
					if (failed) {
						SPField fresh_field = GetFreshCopy(Web.GetSPWeb(), field);
						fresh_field.SchemaXml = mergedSchema;
					}
				}
			}
		}

		/// <summary>
		/// For a grouped column, a site column with the same group in the web hierarchy is attached
		/// to the list instead of being created from XML. If attaching throws, the column is
		/// created from the schema; an empty schema creates nothing. Errors are logged with the web
		/// URL, list title and schema.
		/// </summary>
		public virtual void AddField(ReplicatorListEntity List) {
			SPField f = null;
			try {
				f = FindField(List);
			} catch {
			}
			if (f == null) {
				bool okToProceed = true;
				if (GroupName != null && GroupName.Length > 0) {
					SPField site_f = null;
					try {
						site_f = findSiteColumn(Web.GetSPWeb(), this.Title);
					} catch {
					}
					if (site_f != null) {
						if (site_f.Group == GroupName) {
							try {
								List.GetFields().Add(site_f);
								okToProceed = false;
							} catch {
							}
						}
					}
				}
				try {
					if (XMLSchema.Length > 0 & okToProceed) {
						ProcessXMLSchema(Web.GetSPWeb(), List);
						addFieldAsXml(List.GetFields());
					}
				} catch (Exception ex) {
					string output = string.Empty;
					output = "WEB URL=" + Web.GetSPWeb().Url;
					output += Environment.NewLine;
					if (List != null)
						output += "LIST TITLE=" + List.Title;
					output += Environment.NewLine;
					output += XMLSchema;
					ReplicatorException.LogException(ex, output);
				}
			}
		}

		/// <summary>
		/// Compares the stored RuleValue with obj and tries numeric, then date, then
		/// case-insensitive text comparison. For example, stored "10" against "9" gives 1 through
		/// the numeric branch, where a text comparison would give -1. A stored value equal to the
		/// MinValue sentinels skips that branch.
		/// </summary>
		public virtual int CompareTo(object obj) {
			int result = -1;
			object dest = this.RuleValue;
			bool parsedSourceText = false;
			bool parsedDestText = false;
			double srcTextAsDouble = Double.MinValue;
			string destTextAsString = string.Empty;
			double objAsDouble = Double.MinValue;
			DateTime dateObj = DateTime.MinValue;
			DateTime destDateObj = DateTime.MinValue;

			if (dest == null) {
				destTextAsString = string.Empty;
			} else {
				destTextAsString = dest.ToString();
			}

			if (this._spField is SPFieldCalculated) {
				//this contains the data as "Type;#Field Value"
				int i = destTextAsString.IndexOf(";#");
				// For example, "float;#12" becomes "12". The prefix is stripped only when ";#"
				// starts after index 1.
				if (i > 1) {
					destTextAsString = destTextAsString.Substring(i + 2, destTextAsString.Length - i - 2);
				}
			}

			try {
				parsedSourceText = double.TryParse(destTextAsString, out srcTextAsDouble);
				// Both the stored value and obj must be numeric for the numeric branch.
				parsedSourceText = double.TryParse(obj.ToString(), out objAsDouble) && parsedSourceText;
				parsedDestText = DateTime.TryParse(destTextAsString, out destDateObj) & DateTime.TryParse(obj.ToString(), out dateObj);
			} catch {
			}
			if (parsedSourceText && srcTextAsDouble != Double.MinValue) {
				result = srcTextAsDouble.CompareTo(objAsDouble);
			} else if (parsedDestText && destDateObj != DateTime.MinValue) {
				result = destDateObj.CompareTo(dateObj);
			} else if (obj is System.String && obj != null) {
				destTextAsString = destTextAsString.ToUpper();
				string ruleValueToCompare = obj.ToString().ToUpper();
				result = destTextAsString.CompareTo(ruleValueToCompare);
			} else {
				result = destTextAsString.CompareTo(obj);
			}
			return result;
		}

		/// <summary>
		/// A plain Text column schema whose placeholder values UpdateXMLSchema replaces.
		/// </summary>
		public virtual string XMLSchemaTemplate() {
			return @"<Field Type=""Text"" DisplayName=""DisplayName"" Required=""FALSE"" EnforceUniqueValues=""FALSE"" Indexed=""FALSE"" MaxLength=""255"" ID=""ID"" SourceID=""SourceID"" StaticName=""StaticName"" Name=""Name"" RowOrdinal=""0"" />";
		}

		/// <summary>
		/// Loads the current XMLSchema, gives it a new ID GUID, and copies StaticName, Name and
		/// DisplayName from the source schema. The current schema must have all four attributes and
		/// the source the last three, or a cast or null access throws. The result goes to
		/// _updateXMLSchema.
		/// </summary>
		public virtual void UpdateXMLSchema(string sourceXMLSchema) {
			XmlDocument sourceDoc = new XmlDocument();
			sourceDoc.LoadXml(sourceXMLSchema);
			XmlDocument xmlschemaDoc = new XmlDocument();
			xmlschemaDoc.LoadXml(XMLSchema);
			((XmlAttribute)xmlschemaDoc.DocumentElement.Attributes.GetNamedItem("ID")).InnerText = Guid.NewGuid().ToString();
			XmlAttribute staticName = (XmlAttribute)xmlschemaDoc.DocumentElement.Attributes.GetNamedItem("StaticName");
			string staticName_text = ((XmlAttribute)sourceDoc.DocumentElement.Attributes.GetNamedItem("StaticName")).InnerText;
			staticName.InnerText = staticName_text;
			XmlAttribute name = (XmlAttribute)xmlschemaDoc.DocumentElement.Attributes.GetNamedItem("Name");
			string name_text = ((XmlAttribute)sourceDoc.DocumentElement.Attributes.GetNamedItem("Name")).InnerText;
			name.InnerText = name_text;
			XmlAttribute displayName = (XmlAttribute)xmlschemaDoc.DocumentElement.Attributes.GetNamedItem("DisplayName");
			string displayName_text = ((XmlAttribute)sourceDoc.DocumentElement.Attributes.GetNamedItem("DisplayName")).InnerText;
			displayName.InnerText = displayName_text;
			_updateXMLSchema = xmlschemaDoc.OuterXml;

		}

		/// <summary>
		/// When the target list template differs, the column is rebuilt from a plain Text template
		/// with a new ID. StaticName, Name and DisplayName are taken from the source.
		/// </summary>
		public virtual void PrepareField(SPListTemplateType sourceTemplateType, ReplicatorListEntity targetDestination, string sourceXMLSchema) {
			// Setting _updateXMLSchema first makes XMLSchema return the template, which
			// UpdateXMLSchema then loads and fills in.
			if (sourceTemplateType != targetDestination.GetSPList().BaseTemplate) {
				_updateXMLSchema = XMLSchemaTemplate();
				UpdateXMLSchema(sourceXMLSchema);
			}
		}

		/// <summary>
		/// Compares the given Field's value, not this instance's, with the rule column value. Trace
		/// output is written only when trace info is enabled.
		/// </summary>
		public virtual void PrepareRuleOperation(ReplicatorListItemEntity ListItem, Field Field, string RuleColumnValue, out int CompareResult, out string ValueToCompare) {
			if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo) {
				Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Rules", "Start - Field::PrepareRuleOperation");
			}
			CompareResult = -1;
			bool fieldFound = false;
			CompareResult = Field.CompareTo(RuleColumnValue);
			ValueToCompare = GetRuleValueToCompare(ListItem);
			if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo) {
				Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Rules", "Field::PrepareRuleOperation", "result=" + fieldFound.ToString(), string.Empty, string.Empty);
				Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Rules", "End - Field::PrepareRuleOperation");
			}
		}

		/// <summary>
		/// Omits nothing here: FieldsToOmit is set to null, so callers must allow for null.
		/// </summary>
		public virtual void PruneFields(object SPParent, IList Fields, out List<string> FieldsToOmit) {
			FieldsToOmit = null;
		}

		/// <summary>
		/// Same as PruneFields: FieldsToOmit is null here.
		/// </summary>
		public virtual void PruneFieldLinks(object SPParent, IList FieldLinks, out List<string> FieldsToOmit) {
			FieldsToOmit = null;
		}
		/// <summary>
		/// Uses the element name "Metadata" unless one is given. The schema and the value go into
		/// child elements only when SchemaVersion is greater than 2; older versions store the value
		/// as the element's inner text. ContainsMultipleValues and the referenced columns are
		/// written only with SaveContents. Each reference is saved with SaveContents false, so it
		/// carries no value and no references of its own.
		/// </summary>
		public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents) {
			string useNode = "Metadata";
			if (!string.IsNullOrEmpty(ElementName))
				useNode = ElementName;
			XmlElement xe = base.SaveToXML(XmlDoc, XmlNamespace, useNode, SchemaVersion, SaveContents);

			xe.Attributes.Append(XmlDoc.CreateAttribute("Title")).Value = this.Title;
			xe.Attributes.Append(XmlDoc.CreateAttribute("InternalName")).Value = this.InternalName;
			xe.Attributes.Append(XmlDoc.CreateAttribute("GroupName")).Value = this.GroupName;
			xe.Attributes.Append(XmlDoc.CreateAttribute("ReadOnly")).Value = System.Xml.XmlConvert.ToString(this.ReadOnly);
			xe.Attributes.Append(XmlDoc.CreateAttribute("MetadataType")).Value = System.Xml.XmlConvert.ToString(this.MetadataType);

			if (SchemaVersion > 2 && !string.IsNullOrEmpty(this.XMLSchema)) {
				XmlElement xeXMLSchema = XMLHelpers.CreateElement(XmlDoc, "XMLSchema", "urn:Brabefen-Entities/1");
				xeXMLSchema.InnerText = XMLSchema;
				xe.AppendChild(xeXMLSchema);
			}

			if (this.Value != null & SaveContents) {
				if (SchemaVersion > 2) {
					XmlElement xeValue = XMLHelpers.CreateElement(XmlDoc, "Value", "urn:Brabefen-Entities/1");
					xeValue.InnerText = this.Value.ToString();
					xe.AppendChild(xeValue);
				} else {
					xe.InnerText = this.Value.ToString();
				}
			}

			if (SaveContents) {
				xe.Attributes.Append(XmlDoc.CreateAttribute("ContainsMultipleValues")).Value = System.Xml.XmlConvert.ToString(this.ContainsMultipleValues);
				if (SchemaVersion > 2) {
					if (this.Fields != null && Fields.Count > 0) {
						XmlElement xeFieldRefs = XMLHelpers.CreateElement(XmlDoc, "FieldReferencesDictionary", "urn:Brabefen-Entities/1");
						xe.AppendChild(xeFieldRefs);
						foreach (IMetadataEntity ie in Fields) {
							if (ie != null) {
								xeFieldRefs.AppendChild(ie.SaveToXML(XmlDoc, XmlNamespace, string.Empty, SchemaVersion, false));
							}
						}
					}
				}
			}
			return xe;
		}

		/// <summary>
		/// Reverses SaveToXML. ReadOnly and MetadataType must be present because they are parsed
		/// without fallback. Values are read only from a Value child element, and the schema is
		/// loaded whether or not LoadContents is set. Each reference is created by the factory from
		/// its element name, loaded without contents and appended to Fields.
		/// </summary>
		public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory) {
			base.LoadXML(Element, LoadContents, EntityFactory);

			this.Title = Element.GetAttribute("Title");
			this.InternalName = Element.GetAttribute("InternalName");
			this.GroupName = Element.GetAttribute("GroupName");
			this.ReadOnly = bool.Parse(Element.GetAttribute("ReadOnly"));
			this.MetadataType = int.Parse(Element.GetAttribute("MetadataType"));

			if (LoadContents && Element["Value"] != null)
				this.Value = Element["Value"].InnerText;
			if (Element["XMLSchema"] != null)
				_xmlSchema = Element["XMLSchema"].InnerText;
			if (LoadContents) {
				if (Element.Attributes["ContainsMultipleValues"] != null)
					this.ContainsMultipleValues = System.Xml.XmlConvert.ToBoolean(Element.Attributes["ContainsMultipleValues"].Value);
				if (Element["FieldReferencesDictionary"] != null) {
					XmlElement frXE = Element["FieldReferencesDictionary"];
					if (this.Fields == null) this.Fields = new ArrayList();
					foreach (XmlElement fr in frXE) {
						IMetadataEntity me = (IMetadataEntity)EntityFactory.CreateEntity(fr.Name);
						me.LoadXML(fr, false, EntityFactory);
						Fields.Add(me);
					}
				}
			}
		}

		/// <summary>
		/// Attributes left out of enumerateAttributes and protected from removal in
		/// mergeAttributes, so the target column keeps its own values for them; matching is
		/// case-insensitive.
		/// </summary>
		private static string[] _omitAttributes = new string[] { "ColName","ID","SourceID","Version","RowOrdinal"};

	}
}
