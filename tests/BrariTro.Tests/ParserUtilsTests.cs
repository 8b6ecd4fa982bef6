/*
 * Checks what ParserUtils reads from a mocked snapshot at a caret: the completion type, active
 * entity, list entity, feature and file name, and the relevant text in completion mode (true) and
 * quick-info mode (false). The snapshots come from Definitions.Caret over the fixture constants,
 * so no files on disk are needed.
 */
using BrariTro.Common;
using Xunit;

namespace BrariTro.Tests
{
    public class ParserUtilsTests
    {
        /// <summary>
        /// Never opened; it only becomes the mocked document's FilePath and is expected back as
        /// ActiveFileName.
        /// </summary>
        const string ViewFile = @"C:\Solution\Module\Sales\OrderCardView.xml";

        [Fact]
        public void ReadsTheContextAtTheCaretInAView()
        {
            var (snapshot, position) = Definitions.Caret(Definitions.OrderCardView.Replace("Customer.Name", "Customer.Na$me"), ViewFile);

            var context = ParserUtils.GetCurrentContext(snapshot, position);

            Assert.Equal(CompletionType.ViewBinding, context.ContextType);
            Assert.Equal("Order", context.ActiveEntity);
            // Read from the FeatureName attribute of the view's root element.
            Assert.Equal("Sales", context.FeatureName);
            Assert.Equal(ViewFile, context.ActiveFileName);
            Assert.Equal("Customer.Name", ParserUtils.FindRelevantText(snapshot, position, true));
            // With the caret in the last part, both modes give the full dotted path.
            Assert.Equal("Customer.Name", ParserUtils.FindRelevantText(snapshot, position, false));
        }

        [Fact]
        public void CompletionKeepsTheDottedPathAfterTheCaretAndQuickInfoStopsAtTheDot()
        {
            var (snapshot, position) = Definitions.Caret(Definitions.OrderCardView.Replace("Customer.Name", "Cust$omer.Name"), ViewFile);

            Assert.Equal("Customer.Name", ParserUtils.FindRelevantText(snapshot, position, true));
            // With the caret in the first part, completion keeps the rest of the path while quick
            // info stops at the dot.
            Assert.Equal("Customer", ParserUtils.FindRelevantText(snapshot, position, false));
        }

        [Fact]
        public void ListBindingNamesTheListEntity()
        {
            var (snapshot, position) = Definitions.Caret(Definitions.OrderCardView.Replace("Product.Name", "Product.Na$me"), ViewFile);

            var context = ParserUtils.GetCurrentContext(snapshot, position);

            // Inside the List, the context names the list binding "Lines" and still keeps the
            // view's entity as ActiveEntity.
            Assert.Equal("Lines", context.ActiveListEntity);
            Assert.Equal("Order", context.ActiveEntity);
        }

        [Theory]
        [InlineData("{Binding Number}", "{Binding Num$ber}")]
        [InlineData("{Binding Customer.Name}", "{Binding Cust$omer.Name}")]
        public void BindingPathWithOrWithoutDotsIsAViewBinding(string binding, string caret)
        {
            var (snapshot, position) = Definitions.Caret(Definitions.OrderCardView.Replace(binding, caret), ViewFile);

            Assert.Equal(CompletionType.ViewBinding, ParserUtils.GetCurrentContext(snapshot, position).ContextType);
        }

        [Fact]
        public void OnlyTheBasedOnValueOfAnEntityTagIsAnEntity()
        {
            var basedOn = Definitions.Caret(Definitions.OrderEntity.Replace("BasedOn=\"Document\"", "BasedOn=\"Docu$ment\""), "Order.Entity.xml");
            // The replaced text ends in ">", so it matches only the Entity tag, not the
            // Enumeration tag that ends in " />". Both carets are therefore in the same element.
            var feature = Definitions.Caret(Definitions.OrderEntity.Replace("FeatureName=\"Sales\">", "FeatureName=\"Sa$les\">"), "Order.Entity.xml");

            Assert.Equal(CompletionType.Entity, ParserUtils.GetCompletionType(basedOn.Snapshot, basedOn.Position));
            Assert.Equal(CompletionType.Feature, ParserUtils.GetCompletionType(feature.Snapshot, feature.Position));
        }

        /// <summary>
        /// Each row replaces Order's Number property line. Type gives EntityAndEnumeration,
        /// DependsOn gives Property, FilterName gives Filter, and Name gives None.
        /// </summary>
        [Theory]
        [InlineData("<Property Name=\"Number\" Type=\"In$t32\" />", CompletionType.EntityAndEnumeration)]
        [InlineData("<Property Name=\"Number\" DependsOn=\"Cust$omer\" />", CompletionType.Property)]
        [InlineData("<Filter Name=\"State\" FilterName=\"Op$en\" />", CompletionType.Filter)]
        [InlineData("<Property Name=\"Nu$mber\" />", CompletionType.None)]
        public void AttributeInsideAnEntityGivesItsCompletionType(string line, CompletionType expected)
        {
            var text = Definitions.OrderEntity.Replace("<Property Name=\"Number\" Type=\"Int32\" />", line);
            var (snapshot, position) = Definitions.Caret(text, @"C:\Solution\Module\Sales\Order.Entity.xml");

            var context = ParserUtils.GetCurrentContext(snapshot, position);

            Assert.Equal(expected, context.ContextType);
            // Every row sits inside Order's Properties, so entity and feature resolve even when
            // the type is None.
            Assert.Equal("Order", context.ActiveEntity);
            Assert.Equal("Sales", context.FeatureName);
        }
    }
}
