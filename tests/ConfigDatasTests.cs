/*
 * Tests the configuration data loader against sample XML and schema files copied from the data
 * folder. Each test calls Pair to build a fresh folder, so the loader finds a configuration.xml
 * beside a configuration.xsd. The tests then check loading, replacement by defaults when a file is
 * refused, typed writes through setData, and the row-count limits that createRow and deleteRow
 * keep.
 */
using System.IO;
using SoldaRa;
using Xunit;

namespace Tests
{
    public class ConfigDatasTests
    {
        /// <summary>
        /// Copies the items schema and the given file into a new folder as one pair, and returns the
        /// pair's path without extension.
        /// </summary>
        internal static string Pair(string aXml, string aXsd = "items.xsd")
        {
            // A random folder per call keeps each test's copies apart.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            // Both files are renamed to configuration.*, so the returned base path plus ".xml" or
            // ".xsd" reaches either one.
            File.Copy(Path.Combine("data", aXsd), Path.Combine(dir, "configuration.xsd"));
            File.Copy(Path.Combine("data", aXml), Path.Combine(dir, "configuration.xml"));
            return Path.Combine(dir, "configuration");
        }

        [Fact]
        public void LoadsSchemaAndFile()
        {
            var datas = new ConfigDatas(Pair("items.xml"));
            Assert.True(datas.XMLLoaded);
            Assert.Equal(2, datas.Data.Tables["item"].Rows.Count);
            Assert.Equal(3, datas.getOccurs("item").maxOccurs);
            Assert.Equal("How many.", datas.FieldHelp("item.count"));
            // After row 1 is selected, getData reads that row, whose label is "second".
            datas.IdSelected("item", 1);
            Assert.Equal("second", datas.getData("item", "label"));
        }

        [Theory]
        [InlineData("items.v1.xml", typeof(VersionOfFileException))]
        [InlineData("items.four.xml", typeof(XmlValidationException))]
        public void RefusedFileIsReplacedByDefaults(string aXml, System.Type aException)
        {
            var datas = new ConfigDatas(Pair(aXml));
            Assert.False(datas.XMLLoaded);
            Assert.IsType(aException, datas.lastException);
            // After a refused file the item table holds one row instead of the file's two, and the
            // config row's hidden.version is 2.
            Assert.Equal(1, datas.Data.Tables["item"].Rows.Count);
            Assert.Equal(2, datas.Data.Tables["config"].Rows[0]["hidden.version"]);
        }

        [Fact]
        public void SetDataRefusesWrongType()
        {
            var datas = new ConfigDatas(Pair("items.xml"));
            // setData returns -1 when the text can't become the column's type, and otherwise the
            // row index it wrote to. Row -1 gives 2, one past the two loaded rows.
            Assert.Equal(-1, datas.setData("many", "item", "count", 0));
            Assert.Equal(0, datas.setData("7", "item", "count", 0));
            Assert.Equal(7, datas.Data.Tables["item"].Rows[0]["count"]);
            Assert.Equal(2, datas.setData("third", "item", "label", -1));
        }

        [Fact]
        public void RowsStayWithinOccurs()
        {
            var datas = new ConfigDatas(Pair("items.xml"));
            // With two rows and maxOccurs 3, the first createRow returns index 2 and the next one
            // throws.
            Assert.Equal(2, datas.createRow("item"));
            Assert.Throws<LimitOccurenceException>(() => datas.createRow("item"));
            datas.IdSelected("item", 2);
            // After the selected row 2 is deleted, getData still reads "second", the label of row
            // 1.
            datas.deleteRow("item", 2);
            Assert.Equal("second", datas.getData("item", "label"));
            datas.deleteRow("item", 1);
            // Going down to one row is allowed. Deleting the only remaining row throws, and the
            // count stays 1.
            Assert.Throws<LimitOccurenceException>(() => datas.deleteRow("item", 0));
            Assert.Equal(1, datas.Data.Tables["item"].Rows.Count);
        }

        [Fact]
        public void NestedTablesGetTheirOccursAndNewRowsEveryParent()
        {
            var datas = new ConfigDatas(Pair("nested.xml", "nested.xsd"));
            Assert.True(datas.XMLLoaded);
            Assert.Equal(2, datas.getOccurs("item").maxOccurs);
            Assert.Equal(-1, datas.getOccurs("tag").maxOccurs);
            // After createRow, getEntries reports exactly one tag entry.
            datas.createRow("tag");
            Assert.Single(datas.getEntries("tag"));
        }
    }
}
