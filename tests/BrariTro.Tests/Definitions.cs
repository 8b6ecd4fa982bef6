/*
 * Gives the tests a set of definition files on disk plus helpers to build expected values. The
 * constructor writes five XML files into two subfolders, and Index parses everything under the
 * folder into CompletionData with a fresh XmlParser. LineOf turns a snippet of a constant into the
 * line and column the parser should record. Caret builds a mocked editor snapshot of a constant
 * with a '$' caret marker. Dispose recursively deletes the whole folder.
 */
using BrariTro.Common;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using Moq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BrariTro.Tests
{
    /// <summary>
    /// A solution folder of definition files in a fresh temp folder (the indexer skips paths that
    /// contain "Test"), indexed the way EntityParser.LoadEntityFiles does it.
    /// </summary>
    public sealed class Definitions : IDisposable
    {
        /// <summary>
        /// Namespace that tests use when they compose extra entity files inline.
        /// </summary>
        public const string Entities = "http://schemas.example/EntityMetaSchema.xsd";

        /// <summary>
        /// Order is based on Document, has a Customer-typed property, and has a property and a
        /// filter both named State, which is what produces the "Multiple definitions" quick info.
        /// </summary>
        public const string OrderEntity =
@"<?xml version=""1.0"" encoding=""utf-8""?>
<Entities xmlns=""http://schemas.example/EntityMetaSchema.xsd"">
  <Entity Name=""Order"" BasedOn=""Document"" FeatureName=""Sales"">
    <Properties>
      <Property Name=""Number"" Type=""Int32"" />
      <Property Name=""Customer"" Type=""Customer"" />
      <Property Name=""State"" Type=""OrderState"" />
    </Properties>
    <Filters>
      <Filter Name=""State"" />
    </Filters>
  </Entity>
  <Enumeration Name=""OrderState"" FeatureName=""Sales"" />
</Entities>
";

        /// <summary>
        /// Defines the Sales feature with parent Core, so Features["Sales"].ParentFeature resolves
        /// to Features["Core"].
        /// </summary>
        public const string CoreEntities =
@"<?xml version=""1.0"" encoding=""utf-8""?>
<Entities xmlns=""http://schemas.example/EntityMetaSchema.xsd"">
  <Feature Name=""Core"" />
  <Feature Name=""Sales"" ParentFeature=""Core"" />
  <Entity Name=""Document"" FeatureName=""Core"">
    <Properties>
      <Property Name=""Created"" Type=""DateTime"" />
    </Properties>
  </Entity>
  <Entity Name=""Customer"" FeatureName=""Core"">
    <Properties>
      <Property Name=""Name"" Type=""String"" />
    </Properties>
  </Entity>
</Entities>
";

        /// <summary>
        /// Extends Order under a different feature, Discounts, which is how the merged property
        /// gets its own FeatureName.
        /// </summary>
        public const string OrderExtension =
@"<?xml version=""1.0"" encoding=""utf-8""?>
<Entities xmlns=""http://schemas.example/EntityMetaSchema.xsd"">
  <EntityExtension Name=""OrderDiscount"" Target=""Order"" FeatureName=""Discounts"">
    <Properties>
      <Property Name=""Discount"" Type=""Decimal"" />
    </Properties>
  </EntityExtension>
</Entities>
";

        public const string Texts =
@"<?xml version=""1.0"" encoding=""utf-8""?>
<FormattedTexts xmlns=""http://schemas.example/FormattedTextDefinitionSchema.xsd"" FeatureName=""Sales"">
  <FormattedText Identifier=""OrderTitle"" EntityType=""Order"" Text=""Order {Number}"" />
</FormattedTexts>
";

        /// <summary>
        /// Covers a single-part binding, a dotted binding, a formatted text, and a List whose
        /// column binds inside the "Lines" list.
        /// </summary>
        public const string OrderCardView =
@"<?xml version=""1.0"" encoding=""utf-8""?>
<CardView xmlns=""http://schemas.example/ViewDefinitionSchema.xsd"" EntityType=""Order"" FeatureName=""Sales"">
  <TextBox Value=""{Binding Number}"" />
  <TextBox Value=""{Binding Customer.Name}"" />
  <TextBox Value=""{FormattedText OrderTitle}"" />
  <List Value=""{Binding Lines}"">
    <Column Value=""{Binding Product.Name}"" />
  </List>
</CardView>
";

        /// <summary>
        /// "N" formats the GUID as 32 hex digits with no hyphens, so each instance gets its own
        /// folder. This initializer runs before the constructor body, so Write already sees the
        /// value.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "brari-" + Guid.NewGuid().ToString("N"));

        public Definitions()
        {
            // Exactly five files; XmlParserTests relies on this count when it searches for
            // "*.xml".
            Write(Path.Combine("Sales", "Order.Entity.xml"), OrderEntity);
            Write(Path.Combine("Core", "Core.Entity.xml"), CoreEntities);
            Write(Path.Combine("Sales", "OrderDiscount.xml"), OrderExtension);
            Write(Path.Combine("Sales", "Texts.xml"), Texts);
            Write(Path.Combine("Sales", "OrderCardView.xml"), OrderCardView);
        }

        public string PathOf(string relativePath) => Path.Combine(Folder, relativePath);

        public string Write(string relativePath, string content)
        {
            var path = PathOf(relativePath);
            // CreateDirectory makes any missing parent folders and does nothing if the folder
            // exists, so several files can share "Sales".
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// The same steps as EntityParser.LoadEntityFiles, which needs Visual Studio.
        /// </summary>
        public CompletionData Index()
        {
            var parser = Parser();
            return parser.GetDataOutOfFiles(parser.GetFilesInAllDirectories("*.xml"));
        }

        public XmlParser Parser() => new XmlParser(new List<string> { Folder });

        /// <summary>
        /// Each call builds a new index, so parsers built by separate calls do not share
        /// CompletionData.
        /// </summary>
        public EntityParser EntityParser() => new EntityParser { CompletionData = Index() };

        public void Dispose() => Directory.Delete(Folder, true);

        /// <summary>
        /// The 1-based line and column at which the given text starts, as IXmlLineInfo reports it.
        /// </summary>
        public static (int Line, int Position) LineOf(string content, string text)
        {
            // Normalizing CRLF first lets either line ending split the same way. For example,
            // "Name=\"Name\"" in CoreEntities is first found on the 12th line after six spaces and
            // "<Property ", giving (12, 17).
            var lines = content.Replace("\r\n", "\n").Split('\n').ToList();
            // FindIndex returns -1 when no line contains the text, and lines[-1] then throws, so
            // the text must occur in content.
            var line = lines.FindIndex(l => l.Contains(text));
            return (line + 1, lines[line].IndexOf(text) + 1);
        }

        /// <summary>
        /// The editor's snapshot of the given text (its document at filePath), and the position of
        /// the character that follows the '$' marker, which is removed.
        /// </summary>
        public static (ITextSnapshot Snapshot, int Position) Caret(string textWithMarker, string filePath)
        {
            // Position is the index of '$'. After Remove, the same index points at the character
            // that followed the marker, for example 'm' in "Customer.Na$me".
            var position = textWithMarker.IndexOf('$');
            var text = textWithMarker.Remove(position, 1);

            var document = new Mock<ITextDocument>();
            document.Setup(d => d.FilePath).Returns(filePath);
            var properties = new PropertyCollection();
            // Stores the document under its type key in the buffer's property bag, where lookups
            // of ITextDocument look for it; only FilePath is set up on it.
            properties.AddProperty(typeof(ITextDocument), document.Object);
            var buffer = new Mock<ITextBuffer>();
            buffer.Setup(b => b.Properties).Returns(properties);

            var snapshot = new Mock<ITextSnapshot>();
            // Only these four snapshot members are set up; any other member returns Moq's default
            // for a loose mock.
            snapshot.Setup(s => s.GetText()).Returns(text);
            snapshot.Setup(s => s.Length).Returns(text.Length);
            snapshot.Setup(s => s[It.IsAny<int>()]).Returns((int i) => text[i]);
            snapshot.Setup(s => s.TextBuffer).Returns(buffer.Object);
            return (snapshot.Object, position);
        }
    }
}
