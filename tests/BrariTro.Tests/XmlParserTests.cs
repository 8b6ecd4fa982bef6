/*
 * Tests XmlParser's indexing end to end on real files. Each test creates and disposes its own
 * Definitions, because several tests add files that would change the results of the others. The
 * tests cover the full index, the file search filter, merging one changed file through UpdateAll,
 * BasedOn chains and cycles, and a malformed file.
 */
using BrariTro.Common;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace BrariTro.Tests
{
    public class XmlParserTests
    {
        [Fact]
        public void IndexesAFolderOfDefinitions()
        {
            // The using block deletes this instance's folder even when an assertion fails.
            using (var definitions = new Definitions())
            {
                var data = definitions.Index();
                var orderFile = definitions.PathOf(Path.Combine("Sales", "Order.Entity.xml"));
                var order = data.Entities["Order"];

                // The extension and the enumeration add no entity keys, so only three entities are
                // indexed.
                Assert.Equal(new[] { "Customer", "Document", "Order" }, data.Entities.Keys.OrderBy(k => k));
                Assert.Equal(orderFile, order.EntityFile.FilePath);
                // The recorded location is the Name attribute of the Entity tag, (3, 11) here.
                Assert.Equal(Definitions.LineOf(Definitions.OrderEntity, "Name=\"Order\""),
                    (order.EntityFile.LineNumber, order.EntityFile.LinePosition));
                // BasedOn="Document" adds Document's properties.
                Assert.Contains(order.Properties, p => p.Name == "Created" && p.Type == "DateTime");
                // The EntityExtension's properties are merged with its extension and feature name.
                var discount = order.Properties.Single(p => p.Name == "Discount");
                Assert.Equal("OrderDiscount", discount.ExtensionName);
                Assert.Equal("Discounts", discount.FeatureName);
                Assert.Contains(order.DefinitionFiles, f => f.FilePath == definitions.PathOf(Path.Combine("Sales", "OrderDiscount.xml")));
                // Entity-typed properties are sub-entities, the others are not.
                var customer = order.GetPropertyOrNull("Customer", PropertyType.SubEntity);
                Assert.True(customer.IsEntity);
                // State's type is an enumeration, so when both kinds are allowed it comes back as
                // a plain Property.
                Assert.Equal(PropertyType.Property, order.GetPropertyOrNull("State", new List<PropertyType> { PropertyType.Property, PropertyType.SubEntity }).PropertyType);
                // The same name is also found as a Filter, because filters are looked up
                // separately from properties.
                Assert.NotNull(order.GetPropertyOrNull("State", PropertyType.Filter));

                Assert.Equal("Sales", data.Enumerations["OrderState"].FeatureName);
                Assert.Equal(orderFile, data.Enumerations["OrderState"].DefinitionFile.FilePath);
                Assert.Equal("Order", data.FormattedTexts["OrderTitle"].EntityType);
                Assert.Equal("Sales", data.FormattedTexts["OrderTitle"].FeatureName);
                // Same checks identity: the parent is the indexed Core feature object itself.
                Assert.Same(data.Features["Core"], data.Features["Sales"].ParentFeature);

                var viewFile = definitions.PathOf(Path.Combine("Sales", "OrderCardView.xml"));
                var view = data.GetViewByFilePath(viewFile);
                // The view's name is its full path with the extension removed.
                Assert.Equal(Path.ChangeExtension(viewFile, null), view.Name);
                Assert.Equal(ViewType.Card, view.ViewType);
                Assert.Equal("Order", view.EntityName);
                Assert.Equal("Sales", view.FeatureName);
            }
        }

        [Fact]
        public void FileSearchSkipsTestPathsAndGivesNullWhenNothingMatches()
        {
            using (var definitions = new Definitions())
            {
                // "UnitTests" contains "Test", so this sixth file is left out and only the
                // fixture's five are returned.
                definitions.Write(Path.Combine("UnitTests", "Skipped.xml"), Definitions.OrderExtension);
                var files = definitions.Parser().GetFilesInAllDirectories("*.xml");

                Assert.Equal(5, files.Length);
                Assert.DoesNotContain(files, f => f.Contains("UnitTests"));
                // The search gives null, not an empty array, both when no file matches and when
                // there are no folders.
                Assert.Null(definitions.Parser().GetFilesInAllDirectories("*.json"));
                Assert.Null(new XmlParser(new List<string>()).GetFilesInAllDirectories("*.xml"));
            }
        }

        [Fact]
        public void ChangedFileIsMergedIntoTheIndex()
        {
            using (var definitions = new Definitions())
            {
                // Indexed before the new file is written, so the file enters the data only through
                // UpdateAll.
                var data = definitions.Index();
                var parser = definitions.Parser();
                var file = definitions.Write(Path.Combine("Sales", "CustomerExtension.xml"),
@"<?xml version=""1.0"" encoding=""utf-8""?>
<Entities xmlns=""http://schemas.example/EntityMetaSchema.xsd"">
  <EntityExtension Name=""CustomerOrders"" Target=""Customer"">
    <Properties>
      <Property Name=""LastOrder"" Type=""Order"" />
    </Properties>
  </EntityExtension>
  <Enumeration Name=""CustomerGroup"" />
</Entities>
");

                // CreateFileBaseOutOfFile parses just this file, and UpdateAll merges it into the
                // index; the result is reassigned because it is the returned data that is checked.
                data = parser.UpdateAll(data, parser.CreateFileBaseOutOfFile(file));

                var lastOrder = data.Entities["Customer"].GetPropertyOrNull("LastOrder", PropertyType.SubEntity);
                Assert.Equal("CustomerOrders", lastOrder.ExtensionName);
                Assert.Equal(file, lastOrder.DefinitionFile.FilePath);
                Assert.Contains(data.Entities["Customer"].DefinitionFiles, f => f.FilePath == file);
                // An enumeration without FeatureName is still indexed, with its file recorded.
                Assert.Equal(file, data.Enumerations["CustomerGroup"].DefinitionFile.FilePath);
            }
        }

        [Fact]
        public void BasedOnChainsAndCyclesAddEachPropertyOnce()
        {
            using (var definitions = new Definitions())
            {
                // Invoice is enumerated before Reminder, so it already holds Order's and Document's
                // properties when Reminder follows the chain.
                definitions.Write("Billing.xml", "<Entities xmlns=\"" + Definitions.Entities + @""">
  <Entity Name=""Invoice"" BasedOn=""Order""><Properties><Property Name=""Due"" Type=""DateTime"" /></Properties></Entity>
  <Entity Name=""Reminder"" BasedOn=""Invoice""><Properties><Property Name=""Level"" Type=""Int32"" /></Properties></Entity>
  <Entity Name=""Memo"" BasedOn=""Memo""><Properties><Property Name=""Text"" Type=""String"" /></Properties></Entity>
  <Entity Name=""Ping"" BasedOn=""Pong""><Properties><Property Name=""Sent"" Type=""DateTime"" /></Properties></Entity>
  <Entity Name=""Pong"" BasedOn=""Ping""><Properties><Property Name=""Received"" Type=""DateTime"" /></Properties></Entity>
</Entities>");

                // The index holds the five fixture files plus Billing.xml at the folder root.
                var entities = definitions.Index().Entities;

                var reminder = entities["Reminder"].Properties;
                // Created reaches Reminder through Invoice, Order and Document, yet appears once.
                Assert.Single(reminder, p => p.Name == "Created");
                // No item repeats under default equality.
                Assert.Equal(reminder.Distinct(), reminder);
                // An entity based on itself keeps only its own property.
                Assert.Equal(new[] { "Text" }, entities["Memo"].Properties.Select(p => p.Name));
                Assert.Equal(new[] { "Received", "Sent" }, entities["Ping"].Properties.Select(p => p.Name).OrderBy(n => n));
                // In the two-entity cycle, each entity ends with its own property plus the
                // other's, each once.
                Assert.Equal(new[] { "Received", "Sent" }, entities["Pong"].Properties.Select(p => p.Name).OrderBy(n => n));
            }
        }

        [Fact]
        public void BrokenFileGivesAnEmptyFileBase()
        {
            using (var definitions = new Definitions())
            {
                // The Entity and Entities elements are never closed, so the XML is malformed.
                var file = definitions.Write("Broken.xml", "<Entities xmlns=\"" + Definitions.Entities + "\"><Entity Name=\"X\">");

                var fileBase = definitions.Parser().CreateFileBaseOutOfFile(file);

                // A malformed file still gets a file base that carries its path, but with no
                // entities.
                Assert.Equal(file, fileBase.DefinitionFile.FilePath);
                Assert.Empty(fileBase.CompletionData.Entities);
            }
        }
    }
}
