/*
 * Loads an XSD schema into a DataSet, fills it from the matching XML file, keeps row-count limits
 * and a selected row index per table, and writes the data back after checking it against the
 * schema. The constructor calls loadXSD on File + ".xsd", which builds the tables. loadXSD then
 * reads the minOccurs/maxOccurs limits and the help texts from the raw XSD and fixes the expected
 * version from the default value of the hidden version column. It then calls loadXML on File +
 * ".xml", which loads and validates the rows and compares the version. Its finally block adds rows
 * up to each minOccurs and resets the selections. The selections in mTablesOccurs drive getData,
 * getEntries, createRow and deleteRow: child rows are matched to the selected parent row through
 * same-named relation columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Data;

namespace SoldaRa
{
    /// <summary>
    /// Row-count limits for one DataSet table, plus the index of its selected row; -1 in any of the
    /// three numbers means no limit or no selection.
    /// </summary>
    class TableOccurs
    {
        private string mTableName;
        /// <summary>
        /// Index into the table's Rows collection, not a key value; -1 when no row is selected.
        /// </summary>
        private int mIdSelected;
        private int mMinOccurs;
        /// <summary>
        /// -1 means no upper limit; searchForOccur maps the XSD value "unbounded" to -1.
        /// </summary>
        private int mMaxOccurs;

        public string tableName { get => mTableName; }
        public int IdSelected { get => mIdSelected; set => mIdSelected = value; }
        public int minOccurs { get => mMinOccurs; set => mMinOccurs = value; }
        public int maxOccurs { get => mMaxOccurs; set => mMaxOccurs = value; }

        public TableOccurs(string tableName = "", int minOccurs = -1, int maxOccurs = -1, int idSelected = -1)
        {
            mTableName = tableName;
            mIdSelected = idSelected;
            mMinOccurs = minOccurs;
            mMaxOccurs = maxOccurs;
        }

        /// <summary>
        /// Declared without override, so it hides object.ToString and is only used when called on a
        /// TableOccurs-typed reference, as searchForOccur does.
        /// </summary>
        public string ToString()
        {
            return "Table <" + mTableName + "> : minOccurs = " + mMinOccurs + ", maxOccurs = " + mMaxOccurs;
        }
    }

    class ConfigDatas
    {
        public static string PREFIX_HIDDEN_FIELD = "hidden.";
        /// <summary>
        /// Name of the column that the first table of the schema must contain; its XSD default
        /// value is the version that XML files have to carry.
        /// </summary>
        private static string ATTRIBUTE_VERSION_LABEL = PREFIX_HIDDEN_FIELD + "version";

        // Private attributs
        private int mConfigVersion;
        /// <summary>
        /// Base path without extension; ".xsd" and ".xml" are appended to it wherever a file is
        /// opened.
        /// </summary>
        private string mFile;
        /// <summary>
        /// Set when the constructor's loadXML succeeds or writeXML writes a file; reloadXML does
        /// nothing while it is false.
        /// </summary>
        private bool mXMLLoaded;
        /// <summary>
        /// Last recorded error. loadXML, writeXML, isValidXml and getData (no selection) store it
        /// without throwing, so callers read it after a false or null result.
        /// </summary>
        private SoldaRaException mLastException;
        private DataSet mDataSet;
        /// <summary>
        /// One entry per DataSet table, keyed by table name, created in loadXSD; the other methods
        /// look tables up here by name.
        /// </summary>
        private Dictionary<string, TableOccurs> mTablesOccurs;
        /// <summary>
        /// Maps a notation name from the XSD to the text of its public attribute, filled by
        /// searchForAnnotations.
        /// </summary>
        private Dictionary<string, String> mFieldHelp;

        // Accesseurs
        public string File { get => mFile; set => mFile = value; }

        public bool XMLLoaded { get => mXMLLoaded; }
        public SoldaRaException lastException { get => mLastException; }

        public DataSet Data { get => mDataSet; }

        // Public functions
        public void IdSelected(string tableName, int id)
        {
            // Setting a selection resets every table reached through child relations to -1,
            // recursively, so a child table does not keep an index chosen under another parent
            // row. Example: selecting row 2 in a parent with a child and a grandchild sets both of
            // those to -1. The recursive call checks its table again and throws if that table is
            // unknown.
            if (mTablesOccurs.ContainsKey(tableName) && mDataSet.Tables.Contains(tableName))
            {
                mTablesOccurs[tableName].IdSelected = id;
                foreach (DataRelation rel in mDataSet.Tables[tableName].ChildRelations)
                {
                    IdSelected(rel.ChildTable.TableName, -1);
                }
            }
            else
            {
                throw new Exception("Table <" + tableName + "> doesn't exist as key in attribute mTableOccurs or attribute mDataSet.Tables.");
            }
        }

        public int IdSelected(string tableName)
        {
            // Reading a selection for an unknown table throws rather than returning -1.
            if(mTablesOccurs.ContainsKey(tableName))
            {
                return mTablesOccurs[tableName].IdSelected;
            }
            else
            {
                throw new Exception("Table <" + tableName + "> doesn't exist as key in attribute mTableOccurs.");
            }
        }

        public ConfigDatas(string aFile = null)
        {
            #region Init Attributs
            // Both dictionaries exist even when no file is given, but mDataSet stays null until
            // loadXSD runs, so members that use Data need a schema first.
            mTablesOccurs = new Dictionary<string, TableOccurs>();
            mFieldHelp = new Dictionary<string, String>();
            #endregion

            // Si le nom du fichier est fourni, l'assigner à l'attribut
            // Et charger (ou creer) le fichier XML
            if (aFile != null)
            {
                mFile = aFile;
                try
                {
                    // Schema problems end construction: loadXSD throws SoldaRaException for a file
                    // it cannot read, or FailParsingFileException when the version column is
                    // missing.
                    if (!loadXSD(mFile + ".xsd"))
                    {
                        string err = "Error during load of XSD file <" + mFile + ".xsd> .";
                        throw new SoldaRaException(err,"SoldaRaException");
                    }
                }
                catch (FailParsingFileException ex)
                {
                    throw ex;
                }
                catch (SoldaRaException ex)
                {
                    throw ex;
                }
                // XML problems do not throw here. A false result leaves XMLLoaded false, and the
                // DataSet still holds the rows that loadXML's finally block created. A missing
                // file records nothing in lastException.
                if (loadXML(mFile + ".xml"))
                {
                    mXMLLoaded = true;
                }
            }
        }

        ~ConfigDatas()
        {

        }

        public string FieldHelp(string nameField)
        {
            // No default text: a field without a notation in the XSD throws.
            if (mFieldHelp.ContainsKey(nameField))
            {
                return mFieldHelp[nameField];
            }
            else
            {
                throw new Exception("Attribute mFieldHelp does not contains key <" + nameField + ">");
            }
        }

        public Boolean loadXSD(string aFile)
        {
            // A new DataSet replaces the old one, so any rows loaded before are dropped, while
            // mTablesOccurs keeps its entries.
            mDataSet = new DataSet();

            #region Read XSD
            try
            {
                // Any read error is wrapped in a SoldaRaException, stored in lastException and
                // thrown.
                mDataSet.ReadXmlSchema(aFile);
            }
            catch (Exception ex)
            {
                string msg = "Error during read of XSD file";
                mLastException = new SoldaRaException(ex.Message, msg);
                throw mLastException;
            }

            // Writes each table, column and extended property to the console, then registers the
            // table's limits.
            foreach (DataTable table in mDataSet.Tables)
            {
                Console.WriteLine("Table <{0}>", table.TableName);
                foreach (string key in table.ExtendedProperties.Keys)
                {
                    Console.WriteLine("\t {0} = {1}", key, table.ExtendedProperties[key]);
                }

                foreach (DataColumn col in table.Columns)
                {
                    Console.WriteLine("\tColumn <{0}>", col.ColumnName);
                    foreach (string key in col.ExtendedProperties.Keys)
                    {
                        Console.WriteLine("\t\t {0} = {1}", key, col.ExtendedProperties[key]);
                    }
                }

                // Only new table names get an entry, so a second load keeps the existing
                // TableOccurs objects and their selections; searchForOccur then rewrites their
                // limits.
                if (!mTablesOccurs.ContainsKey(table.TableName))
                {
                    TableOccurs table_oc;
                    // The first table is the root that holds everything, so it gets exactly one
                    // row; other tables start unbounded until searchForOccur finds their limits.
                    if (table == mDataSet.Tables[0])
                    {
                        table_oc = new TableOccurs(table.TableName, 1, 1, -1);
                    }
                    else
                    {
                        table_oc = new TableOccurs(table.TableName, -1, -1, -1);
                    }
                    mTablesOccurs.Add(table.TableName, table_oc);

                }
            }

            #endregion

            #region Checkin Parsing
            // The root table must carry the version column, otherwise the schema is rejected with
            // FailParsingFileException.
            if (!mDataSet.Tables[0].Columns.Contains(ATTRIBUTE_VERSION_LABEL))
            {
                string msg = "Parsing XSD File Failed";
                string detail = "Field " + ATTRIBUTE_VERSION_LABEL + " not found in XSD schéma.";
                throw new FailParsingFileException(detail, msg);
            }
            else
            {
                #region get Version of XML File
                DataColumn mydatacolumn = mDataSet.Tables[0].Columns[ATTRIBUTE_VERSION_LABEL];
                // The expected version comes from the column's default value in the XSD; loadXML
                // compares each file's version against it and also writes it into rows it creates.
                mConfigVersion = Convert.ToInt32(castValue(mydatacolumn, mydatacolumn.DefaultValue));
                #endregion

                // Both passes read the XSD again as plain XML, because DataSet does not keep
                // occurrence limits or notations.
                searchForOccur(aFile);
                searchForAnnotations(aFile);
                return true;
            }
            #endregion
            
        }

        /// <summary>
        /// Walks every start element of the XSD that has attributes and reads its name, minOccurs
        /// and maxOccurs. When the name matches a table, those limits are stored. Example:
        /// name="Item" minOccurs="2" maxOccurs="unbounded" gives Item min 2, max -1. An attribute
        /// that is absent leaves -1, and a later element with the same name overwrites an earlier
        /// one.
        /// </summary>
        private void searchForOccur(string aFile)
        {
            XmlReaderSettings rSettings = new XmlReaderSettings();

            // Fragment level lets the reader accept the input without requiring a single
            // document-level root.
            rSettings.ConformanceLevel = ConformanceLevel.Fragment;
            rSettings.IgnoreWhitespace = true;
            rSettings.IgnoreComments = true;

            XmlReader reader = XmlReader.Create(aFile, rSettings);
            
            while (reader.Read())
            {
                if (reader.IsStartElement())
                {
                    if (reader.HasAttributes)
                    {
                        // Reset for each element, so values never leak from one element to the
                        // next.
                        string elementName = "";
                        int minOccurs = -1;
                        int maxOccurs = -1;
                        while (reader.MoveToNextAttribute())
                        {
                            if (reader.Name == "name") {
                                elementName = reader.Value;
                            }
                            if (reader.Name == "minOccurs") {
                                minOccurs = Convert.ToInt32(reader.Value);
                            }
                            if (reader.Name == "maxOccurs") {
                                maxOccurs = reader.Value == "unbounded" ? -1 : Convert.ToInt32(reader.Value);
                            }
                        }
                        if (mTablesOccurs.ContainsKey(elementName))
                        {
                            // If element is first (table that contains everything)
                            // min and max to 1 (only one element and one element max allowed)
                            if (mDataSet.Tables[0].TableName == elementName)
                            {
                                minOccurs = maxOccurs = 1;
                            }

                            mTablesOccurs[elementName].minOccurs = minOccurs;
                            mTablesOccurs[elementName].maxOccurs = maxOccurs;
                            
                            Console.WriteLine(mTablesOccurs[elementName].ToString());
                        }
                        // Returns from the last attribute to the element node so the outer Read
                        // continues from the element.
                        reader.MoveToElement();
                    }
                }
            }
            reader.Close();
        }

        /// <summary>
        /// Collects self-closing elements whose local name is "notation", such as xs:notation, and
        /// stores their public attribute as help text under their name attribute. Notations missing
        /// either attribute are ignored. Dictionary.Add throws ArgumentException when the name is
        /// already a key.
        /// </summary>
        private void searchForAnnotations(string aFile)
        {
            XmlReaderSettings rSettings = new XmlReaderSettings();

            rSettings.ConformanceLevel = ConformanceLevel.Fragment;
            rSettings.IgnoreWhitespace = true;
            rSettings.IgnoreComments = true;

            XmlReader reader = XmlReader.Create(aFile, rSettings);
            string elementName = null;
           
            while (reader.Read())
            {
                if (reader.IsStartElement() && reader.IsEmptyElement)
                {
                    elementName = reader.LocalName;

                    if (elementName == "notation" && reader.HasAttributes)
                    {
                        String name = null;
                        String message = null;
                        while (reader.MoveToNextAttribute())
                        {
                            if (reader.Name == "name")
                            {
                                name = reader.Value;
                            }
                            if (reader.Name == "public")
                            {
                                message = reader.Value;
                            }
                        }
                        if (name != null && message != null)
                        {
                            mFieldHelp.Add(name, message);
                        }
                        reader.MoveToElement();
                    }
                }
            }
            reader.Close();
        }

        /// <summary>
        /// Reads the XML into the schema-shaped DataSet, validates the file against File + ".xsd",
        /// and checks the root row's version. A version mismatch, XML error, validation error or
        /// missing file clears the rows and returns false. Other exceptions pass through the
        /// finally block and propagate. In every case the finally block gives the root a row
        /// stamped with the current version, adds rows up to each minOccurs and selects the first
        /// row of each table.
        /// </summary>
        public bool loadXML(string aFile)
        {
            
            bool bRet;
            try
            {
                mDataSet.ReadXml(aFile);

                foreach (DataTable tab in mDataSet.Tables)
                {
                    Console.WriteLine(tab.TableName);
                    foreach (DataRow row in tab.Rows)
                    {
                        foreach (DataColumn col in tab.Columns)
                        {
                            Console.WriteLine("\t" + col.ColumnName + " : " + row[col]);
                        }
                    }
                }

                // Validation runs after ReadXml, so an invalid file's rows are already in the
                // DataSet; the catch blocks below clear them. The schema used is always File +
                // ".xsd", whatever aFile is.
                if (!isValidXml(aFile, mFile + ".xsd")) {
                    string err = "Read XML Failed"; string detail = "XML Document not valid according to XSD document";
                    mLastException = new XmlValidationException(detail, err);
                    throw mLastException;                    
                }

                #region get Version of XML File
                // The version is read from the first root row and converted through castValue the
                // same way as the schema default.
                DataRow row_0 = mDataSet.Tables[0].Rows[0];
                DataColumn mydatacolumn = mDataSet.Tables[0].Columns[ATTRIBUTE_VERSION_LABEL];
                int version = Convert.ToInt32(castValue(mydatacolumn, row_0[mydatacolumn]));
                if (version != mConfigVersion)
                {
                    string msg = "Bad XML File Version";
                    string detail = "The file XML have not a good version number. A new will be create to replace it.";
                    throw new VersionOfFileException(detail, msg);
                }
                #endregion

                bRet = true;
            }
            catch (VersionOfFileException ex)
            {
                Console.WriteLine("Exception : VersionOfFileException : " + ex.Message);
                
                // Clear removes rows but keeps the tables and relations, which the finally block
                // needs to rebuild default rows.
                mDataSet.Clear();

                string err = "Error while reading XML";
                string msg = "Error while read of file <" + aFile + ">\n" + ex.Message + "\rA new file will be created.";             
                mLastException = new VersionOfFileException(detail: msg, description: err);

                bRet = false;
            }
            catch (System.Xml.XmlException ex)
            {
                Console.WriteLine("Exception : XmlException : " + ex.Message);
                
                mDataSet.Clear();

                string err = "Error while reading XML"; 
                string msg = "Error while read of file <" + aFile + ">\n" + ex.Message + "\rA new file will be created.";
                mLastException = new XmlValidationException(detail: msg,description: err);
                
                bRet = false;
            }
            catch (XmlValidationException ex)
            {
                Console.WriteLine("Exception : XmlValidationException : " + ex.Message);
                
                mDataSet.Clear();

                string err = "Error while reading XML";
                string msg = "Error while read of file <" + aFile + ">\n" + ex.Message + "\rA new file will be created.";
                mLastException = new XmlValidationException(detail: msg, description: err);
                
                bRet = false;
            }
            catch (System.IO.FileNotFoundException ex)
            {
                Console.WriteLine("Exception : FileNotFoundException : " + ex.Message);
                
                mDataSet.Clear();

                bRet = false;
            }
            finally
            {
                // Runs whether or not loading succeeded, so a caller always gets at least the root
                // row and the minimum rows of every table.
                DataTable first_table = mDataSet.Tables[0];
                if (first_table.Rows.Count == 0)
                {
                    // createRow checks the root's maxOccurs of 1 against 0 existing entries, so
                    // this row is allowed.
                    DataRow row = createRow(first_table);
                    row[ATTRIBUTE_VERSION_LABEL] = mConfigVersion;
                    first_table.Rows.Add(row);
                }
                else
                {
                    first_table.Rows[0][ATTRIBUTE_VERSION_LABEL] = mConfigVersion;
                }

                // The root's row 0 is selected before the loop, so createRow can copy parent key
                // values from it when it pads child tables.
                mTablesOccurs[first_table.TableName].IdSelected = 0;

                #region Checking on occurs
                foreach (DataTable tab in mDataSet.Tables)
                {
                    Console.WriteLine("Table <" + tab.TableName + ">");
                    int minOccurs = mTablesOccurs[tab.TableName].minOccurs;
                    int nbRow = tab.Rows.Count;
                    // minOccurs -1 means no minimum. Example: minOccurs 2 with 0 rows creates and
                    // adds rows for i = 0 and i = 1.
                    if (minOccurs != -1 && nbRow < minOccurs)
                    {
                        Console.WriteLine("\tBad count. Must have " + minOccurs + " entries, (actually " + nbRow + ")");

                        // Each createRow call counts the current entries against maxOccurs before
                        // the row is added, and can throw LimitOccurenceException out of the
                        // finally block.
                        for (int i = nbRow; i < minOccurs; i++)
                        {
                            DataRow row = createRow(tab);
                            foreach (DataColumn col in tab.Columns)
                            {
                                Console.WriteLine("\t"+col.ColumnName+" : "+row[col]);
                            }
                            tab.Rows.Add(row);
                        }
                    } else {
                        Console.WriteLine("\tGood count. Must have " + minOccurs + " entries, (actually " + nbRow + ")");
                    }
                    // Selection restarts at the first row of each table, or -1 when a table is
                    // still empty.
                    if (tab.Rows.Count > 0)
                    {
                        mTablesOccurs[tab.TableName].IdSelected = 0;
                    }
                    else
                    {
                        mTablesOccurs[tab.TableName].IdSelected = -1;
                    }
                }
                #endregion
            }
            return bRet;
        }

        public void reloadXML()
        {
            // Load only if a file is loaded
            if (!mXMLLoaded)
            {
                return;
            }

            // Delete all datas
            mDataSet.Clear();

            // Reload XML
            loadXML(mFile + ".xml");

        }

        /// <summary>
        /// Serializes the DataSet, removes the outer DataSet element by reloading the first child's
        /// inner XML, validates that document against File + ".xsd" and writes it indented. If
        /// aFile is null, the output is File + ".xml". Building the document happens before the try
        /// block, so errors there throw instead of returning false.
        /// </summary>
        public bool writeXML(string aFile = null)
        {
            string fileOut;
            if(aFile == null) {
                fileOut = mFile + ".xml";
            } else
            {
                fileOut = aFile;
            }

            // ValidationXmlHandler throws on every event, so the first schema problem stops the
            // validation.
            ValidationEventHandler schemaValidationHandler = new ValidationEventHandler(ValidationXmlHandler);

            // Opened before the try block and closed in finally, whether or not validation or
            // writing succeeds.
            XmlReader xsdReader = XmlReader.Create(mFile + ".xsd");

            XmlSchema xsd = XmlSchema.Read(xsdReader, schemaValidationHandler);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(mDataSet.GetXml());
            // je supprime l'élément racine
            doc.LoadXml(doc.FirstChild.InnerXml);
            // je met mon xsd comme schéma de validation dans l'élément XmlDocument
            doc.Schemas.Add(xsd);

            bool haveXMLError = false;
            try
            {
                // je lance la validation (ValidationXmlHandler sera appelé si la
                // validation échoue)
                doc.Validate(new ValidationEventHandler(ValidationXmlHandler));

                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                XmlWriter w;
                w = XmlWriter.Create(fileOut, settings);
                doc.WriteTo(w);

                w.Flush();
                w.Close();

                // A successful write counts as loaded, which enables reloadXML on the written
                // file.
                mXMLLoaded = true;

            }
            catch (Exception ex)
            {
                // Validation and IO errors both end here: the message is kept in lastException and
                // the method returns false.
                mLastException = new SoldaRaException(ex.Message,"SoldaRaException");
                haveXMLError = true;
            }
            finally
            {
                xsdReader.Close();
            }

            return !haveXMLError;
        }

        /// <summary>
        /// If either path is missing, both revert to File + ".xml" and File + ".xsd". The file is
        /// validated while it loads, through the schema-aware reader, and again by Validate. A
        /// validation error is stored as is; any other error is wrapped in SoldaRaException. The
        /// result is true only when neither step raised anything.
        /// </summary>
        private bool isValidXml(string xmlFile = null, string xsdFile = null)
        {
            if (xmlFile == null || xsdFile == null)
            {
                xmlFile = mFile + ".xml";
                xsdFile = mFile + ".xsd";
            }

            ValidationEventHandler schemaValidationHandler = new ValidationEventHandler(ValidationXmlHandler);

            XmlReaderSettings rSettings = new XmlReaderSettings();

            XmlReader xsdReader = XmlReader.Create(xsdFile);
            rSettings.Schemas.Add(XmlSchema.Read(xsdReader, schemaValidationHandler));
            rSettings.ValidationType = ValidationType.Schema;

            bool haveXMLError = false;

            XmlReader xmlReader = XmlReader.Create(xmlFile,rSettings);
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(xmlReader);
                doc.Validate(new ValidationEventHandler(ValidationXmlHandler));   
            }
            catch (XmlValidationException ex)
            {
                mLastException = ex;
                haveXMLError = true;
            }
            catch (Exception ex)
            {
                mLastException = new SoldaRaException(ex.Message,"SoldaRaException");
                haveXMLError = true;
            }
            finally {
                xsdReader.Close();
                xmlReader.Close();
            }

            return !haveXMLError;
        }

        /// <summary>
        /// Turns every validation event, warnings included, into an XmlValidationException, so
        /// callers detect failure by catching it.
        /// </summary>
        private void ValidationXmlHandler(object s, ValidationEventArgs e)
        {
            throw new XmlValidationException(e.Message, "Xml Validation Error");
        }

        /// <summary>
        /// Writes one value and returns the index of the row it went into, or -1. An aIdEntry of
        /// -1, or one at or beyond Rows.Count, appends a new row. Example: with 3 rows and aIdEntry
        /// 5, the row is added at index 3 and 3 is returned. A value that castValue cannot convert
        /// returns -1 and changes nothing. Appending can throw LimitOccurenceException from
        /// createRow, and it leaves the selection unchanged.
        /// </summary>
        public int setData(object aNewValue, string aTableName, string aColumnName, int aIdEntry)
        { 
            // Values below -1 are rejected outright; -1 itself means append.
            if (aIdEntry < -1)
            {
                return -1;
            }

            if (!Data.Tables.Contains(aTableName))
            {
                return -1;
            }
            DataTable table = Data.Tables[aTableName];

            if (!table.Columns.Contains(aColumnName))
            {
                return -1;
            }
            DataColumn col = table.Columns[aColumnName];

            Console.WriteLine("aIdEntry = " + aIdEntry + " - Table <" + table.TableName + "> have " + table.Rows.Count + " columns");
            if (aIdEntry < 0 || aIdEntry >= table.Rows.Count)
            {
                DataRow row = createRow(table);

                object castValueObj = null;
                // When conversion fails, the created row is dropped without being added to the
                // table.
                if ((castValueObj = castValue(col, aNewValue)) != null)
                {
                    row[col] = castValueObj;
                    table.Rows.Add(row);
                    return table.Rows.Count - 1;
                }
            }
            else
            {
                // The value is converted once to test it and again to store it.
                if (castValue(col, aNewValue) != null)
                {
                    table.Rows[aIdEntry][col] = castValue(col, aNewValue);
                    return aIdEntry;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns one column of the table's selected row. For a table without parent relations,
        /// the value comes straight from that row. For a child table, the row must match the
        /// selected row of at least one selected parent on a same-named relation column, compared
        /// as text; otherwise the result is null. Example: the parent's selected row has Id 4 and
        /// the child's selected row has Id 4, so the value is returned; a child row with Id 7 gives
        /// null.
        /// </summary>
        public object getData(string aTableName, string aColumnName)
        {
            // check if table exists
            if (!Data.Tables.Contains(aTableName))
            {
                string err = "Table <" + aTableName + "> don't exists.";
                mLastException = new GetDataException(err, "Getting Data Failed");
                throw mLastException;
            }

            DataTable table = Data.Tables[aTableName];

            // check if column exists in table
            if (!table.Columns.Contains(aColumnName))
            {
                string err = "Column <" + aColumnName + "> don't exists in table <" + aTableName + ">.";
                mLastException = new GetDataException(err, "Getting Data Failed");
                throw mLastException;
            }

            DataColumn col = table.Columns[aColumnName];
            int idEntry = mTablesOccurs[aTableName].IdSelected;

            // check if there is not selected entry in a table
            if (idEntry == -1)
            {
                string err = "Table <" + aTableName + "> have not any entry selected.";
                mLastException = new GetDataException(err, "Getting Data Failed");
                return null;
            }

            DataRow row = table.Rows[idEntry];

            // Si table n'a pas de parent (comme pour useMargin)
            if (table.ParentRelations.Count == 0)
            {
                return row[col];
            }

            #region pour chaque parent, chercher ses fils associés
            // Parents without a selection are skipped, and the first parent relation that matches
            // decides.
            foreach (DataRelation rel in table.ParentRelations)
            {
                int pId = mTablesOccurs[rel.ParentTable.TableName].IdSelected;
                // Si mon parent a un IdSelected alors il est utilisé
                if (pId != -1)
                {
                    DataRow parentRow = rel.ParentTable.Rows[pId];
                    foreach (DataColumn childCol in rel.ChildColumns)
                    {
                        foreach (DataColumn parentCol in rel.ParentColumns)
                        {
                            if (childCol.ColumnName == parentCol.ColumnName)
                            {
                                if (row[childCol].ToString() == parentRow[parentCol].ToString())
                                {
                                    return row[col];
                                }
                            }
                        }
                    }
                }
            }
            #endregion

            return null;
        }

        /// <summary>
        /// Lists the rows a user can currently see in a table. A table without parents returns a
        /// copy of all rows. A child table is filtered by "Column = value" terms, joined with AND,
        /// taken from each selected parent row. Example: a parent selected on a row with Id 4 gives
        /// the filter "Id = 4". When no parent has a selection, the filter stays empty and Select
        /// returns every row. Positions in the result are not Rows indexes.
        /// </summary>
        public DataRow[] getEntries(string aTableName)
        {
            // check if table exists
            if (!Data.Tables.Contains(aTableName))
            {
                string err = "Table <" + aTableName + "> don't exists.";
                mLastException = new GetDataException(err, "Getting Data Failed");
                throw mLastException;
            }

            DataTable table = Data.Tables[aTableName];

            // s'il n'y pas de parent
            if (table.ParentRelations.Count == 0)
            {
                DataRow[] tabRow = new DataRow[table.Rows.Count];

                table.Rows.CopyTo(tabRow,0);

                return tabRow;

            }

            #region sinon, Lister l'ensemble des lignes de la table selon filtre des parents sélectionnés

            string filterStr = ""; int nbRelFilterStr = 0;

            foreach (DataRelation rel in table.ParentRelations)
            {
                int pIdSelected = mTablesOccurs[rel.ParentTable.TableName].IdSelected;
                if (pIdSelected != -1)
                {
                    DataRow parentRow = rel.ParentTable.Rows[pIdSelected];
                    foreach (DataColumn childCol in rel.ChildColumns)
                    {
                        foreach (DataColumn parentCol in rel.ParentColumns)
                        {
                            if (childCol.ColumnName == parentCol.ColumnName)
                            {
                                if (nbRelFilterStr == 0)
                                {
                                    filterStr = childCol.ColumnName + " = " + parentRow[parentCol].ToString();
                                }
                                else
                                {
                                    filterStr += " AND " + childCol.ColumnName + " = " + parentRow[parentCol].ToString();
                                }
                                ++nbRelFilterStr;
                            }
                        }
                    }
                }
            }

            // DataTable.Select returns a new array in the table's row order.
            return table.Select(filterStr);
            #endregion
        }
    
        /// <summary>
        /// Builds a new row without adding it to the table. The row limit applies to the entries
        /// visible under the current parent selection, as counted by getEntries. Example: maxOccurs
        /// 3 with 3 entries gives 3 &lt; 4 and throws LimitOccurenceException. Hidden columns that
        /// share a name with a parent relation column copy the value from the parent's selected
        /// row. Other columns get their XSD default, or an empty string, false or 0.
        /// </summary>
        private DataRow createRow(DataTable table)
        {
            int count_max = getOccurs(table).maxOccurs;

            if (count_max != -1 && count_max < getEntries(table.TableName).Count() + 1)
            {
                string msg = "Limit Max Reach";
                string detail = "You cannot create more than "+count_max+" entry.";
                mLastException = new LimitOccurenceException(detail, msg);
                throw mLastException;
            }

            DataRow row = table.NewRow();
            foreach (DataColumn col in table.Columns)
            {
                
                // Auto-increment columns are left for the DataTable to number.
                if (!col.AutoIncrement)
                {
                    // Hidden columns, such as the key columns ReadXmlSchema adds for nested
                    // relations, link the row to its parent. The parent table needs a selected row
                    // for this lookup.
                    if (col.ColumnMapping == MappingType.Hidden)
                    {
                        bool not_stop = true;
                        foreach (DataRelation rel in table.ParentRelations)
                        {
                            if (!not_stop)
                            {
                                break;
                            }
                            foreach (DataColumn col_relation in rel.ParentColumns)
                            {
                                if (!not_stop)
                                {
                                    break;
                                }
                                if (col_relation.ColumnName == col.ColumnName)
                                {
                                    int pIdSelected = mTablesOccurs[rel.ParentTable.TableName].IdSelected;
                                    Console.WriteLine("IdSelected in Table <" + rel.ParentTable.TableName + "> : " + pIdSelected);
                                    row[col] = rel.ParentTable.Rows[pIdSelected][col_relation];
                                    not_stop = false;
                                }
                            }
                        }
                        // A column filled from the parent skips the default value below.
                        if(!not_stop) { continue; }
                    }

                    // A DBNull default is replaced so the row never holds nulls; 0 goes through
                    // the column's own type conversion.
                    if (col.DefaultValue is System.DBNull)
                    {
                        if (col.DataType == typeof(string))
                        {
                            row[col] = String.Empty;
                        }
                        else if (col.DataType == typeof(bool))
                        {
                            row[col] = false;
                        }
                        else
                        {
                            row[col] = 0;
                        }
                    }
                    else
                    {
                        row[col] = col.DefaultValue;
                    }
                }
            }

            // If Table have ParentRelation
            // The Id of the contents the id of the parent

            return row;
        }

        // Retourne l'id de la ligne créée
        public int createRow(string tableName)
        {
            if(!mDataSet.Tables.Contains(tableName)) {
                throw new Exception("Table <" + tableName + "> doesn't exist in attribute mDataSet.");
            }

            DataTable tab = mDataSet.Tables[tableName];

            // createRow enforces maxOccurs before the row is added; the new row is always the last
            // one, so its index is Rows.Count - 1.
            DataRow newRow = createRow(tab);
            tab.Rows.Add(newRow);
            
            return tab.Rows.Count - 1;
        }

        // Retourne -1 s'il n'y pas eu d'erreur
        public int deleteRow(string tableName, int idRow)
        {
            if (!mDataSet.Tables.Contains(tableName))
            {
                throw new Exception("Table <" + tableName + "> doesn't exist in attribute mDataSet.");
            }

            DataTable tab = mDataSet.Tables[tableName];

            // idRow is a position in Rows, as used by IdSelected, not a position in getEntries.
            if (idRow < 0 || idRow >= tab.Rows.Count)
            {
                throw new IndexOutOfRangeException("IdRow (" + idRow + ") isn't in the range of Table <" + tableName + ">");
            }

            // The minimum applies to the entries under the current parent selection; minOccurs -1
            // never blocks. Example: minOccurs 2 with 2 entries gives 2 > 1 and throws.
            int min_occur = getOccurs(tab).minOccurs;
            if (min_occur > getEntries(tab.TableName).Count() - 1)
            {
                string msg = "Limit Min Reach";
                string detail = "You cannot have less than " + min_occur + " entry.";
                mLastException = new LimitOccurenceException(detail, msg);
                throw mLastException;
            }

            // RemoveAt takes the row out of the collection at once, so later rows shift down by
            // one.
            tab.Rows.RemoveAt(idRow);
            // The selection follows its row, and moves to the previous row when its own is deleted.
            if (mTablesOccurs[tableName].IdSelected >= idRow)
            {
                // Going through IdSelected also resets every child table's selection to -1.
                // Deleting row 0 while it is selected leaves the table with no selection.
                IdSelected(tableName, mTablesOccurs[tableName].IdSelected - 1);
            }

            return -1;
        }

        public TableOccurs getOccurs(string tableName)
        {
            // An unknown table name throws instead of returning a default.
            if (!mTablesOccurs.ContainsKey(tableName))
            {
                throw new Exception("Table <" + tableName + "> doesn't exist in attribute mTablesOccurs.");
            }
            // The stored object itself is returned, so changing its limits changes what createRow
            // and deleteRow enforce.
            return mTablesOccurs[tableName];
        }

        public TableOccurs getOccurs(DataTable table)
        {
            return getOccurs(table.TableName);
        }


        /// <summary>
        /// Converts a value to the column's type for bool, string and the signed, unsigned and
        /// pointer-sized integer types. Any other column type, or a conversion that throws, gives
        /// null. Example: "12" for an Int32 column gives 12; "abc" gives null; any value for a
        /// Double column gives null. setData treats null as a rejected value.
        /// </summary>
        private object castValue(DataColumn col, object value)
        {
            try { 
                if (col.DataType == typeof(bool))
                {
                    return Convert.ToBoolean(value);
                }
                else if (col.DataType == typeof(String))
                {
                    return Convert.ToString(value);
                }
                else if (col.DataType == typeof(Int16))
                {
                    return Convert.ToInt16(value);
                }
                else if (col.DataType == typeof(Int32))
                {
                    return Convert.ToInt32(value);
                }
                else if (col.DataType == typeof(Int64))
                {
                    return Convert.ToInt64(value);
                }
                else if (col.DataType == typeof(IntPtr))
                {
                    // Pointer-sized columns are converted through a 64-bit value first.
                    return (IntPtr)Convert.ToInt64(value);
                }
                else if (col.DataType == typeof(UInt16))
                {
                    return Convert.ToUInt16(value);
                }
                else if (col.DataType == typeof(UInt32))
                {
                    return Convert.ToUInt32(value);
                }
                else if (col.DataType == typeof(UInt64))
                {
                    return Convert.ToUInt64(value);
                }
                else if (col.DataType == typeof(UIntPtr))
                {
                     return (UIntPtr)Convert.ToUInt64(value);
                }
                else
                {
                    throw (new Exception("Type <" + col.DataType + "> of column <" + col.ColumnName + "> not found or not valid."));
                }
            }
            catch(Exception) {
                return null;
            }
        }
    }
}
