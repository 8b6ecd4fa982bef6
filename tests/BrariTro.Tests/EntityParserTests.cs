/*
 * Tests EntityParser quick info and go-to-definition against the files of the shared Definitions
 * fixture. Contexts are either read from a caret in the card view through ParserUtils, or built
 * directly as ContextData with a file, an active entity and a completion type. The expected
 * strings fix the output formats: a kind and name, then the type in quotes when there is one, then
 * the defining file. Definitions are checked by file and by the line and column that LineOf
 * computes.
 */
using BrariTro.Common;
using System.IO;
using Xunit;

namespace BrariTro.Tests
{
    /// <summary>
    /// xUnit creates one Definitions for the whole class, so every test reads the same temp folder,
    /// and disposes it after the last test.
    /// </summary>
    public class EntityParserTests : IClassFixture<Definitions>
    {
        const string NotFound = "Property not found in entity definition";
        /// <summary>
        /// Appended directly after NotFound when the context entity resolves to nothing.
        /// </summary>
        const string ContextWarning = ".\nParent context did not match any known entities or properties.";

        private readonly Definitions m_definitions;
        private readonly EntityParser m_parser;
        private readonly string m_orderFile;
        private readonly string m_coreFile;

        public EntityParserTests(Definitions definitions)
        {
            m_definitions = definitions;
            // xUnit builds a new class instance for each test, so this index is rebuilt per test
            // from the same files.
            m_parser = definitions.EntityParser();
            m_orderFile = definitions.PathOf(Path.Combine("Sales", "Order.Entity.xml"));
            m_coreFile = definitions.PathOf(Path.Combine("Core", "Core.Entity.xml"));
        }

        /// <summary>
        /// Edits the card view text before placing the caret, but keeps the fixture's real view
        /// path, so the context can resolve "Order" and "Sales". Passing false gives the text up to
        /// the dotted part under the caret, as quick info and definition lookups use it.
        /// </summary>
        private (ContextData Context, string Text) AtCaret(string from, string to)
        {
            var viewFile = m_definitions.PathOf(Path.Combine("Sales", "OrderCardView.xml"));
            var (snapshot, position) = Definitions.Caret(Definitions.OrderCardView.Replace(from, to), viewFile);
            return (ParserUtils.GetCurrentContext(snapshot, position), ParserUtils.FindRelevantText(snapshot, position, false));
        }

        [Fact]
        public void QuickInfoForADottedBindingInAView()
        {
            var (context, text) = AtCaret("Customer.Name", "Customer.Na$me");

            var result = m_parser.GetQuickInfoSuggestions(text, context);

            Assert.Equal($"Property: Property Name, \"String\", {m_coreFile}", result.QuickInfo);
            // 4 is the length of "Name", the part under the caret, not of the whole
            // "Customer.Name".
            Assert.Equal(4, result.QuickInfoPartLength);
        }

        [Fact]
        public void QuickInfoForOnePartAndForSeveralDefinitions()
        {
            // Arguments are the file name, active entity and completion type; no caret is
            // involved.
            var context = new ContextData("OrderCardView.xml", "Order", CompletionType.ViewBinding);

            Assert.Equal($"Property: Property Number, \"Int32\", {m_orderFile}", m_parser.GetQuickInfoSuggestions("Number", context).QuickInfo);
            // State is both a property and a filter of Order, so both are listed under a header,
            // the property first.
            Assert.Equal($"Multiple definitions found:\nProperty: Property State, \"OrderState\", {m_orderFile}\nFilter: Filter State, {m_orderFile}",
                m_parser.GetQuickInfoSuggestions("State", context).QuickInfo);
            // Whitespace-only text yields no result object at all, rather than a not-found
            // message.
            Assert.Null(m_parser.GetQuickInfoSuggestions(" ", context));
        }

        [Fact]
        public void QuickInfoNotFoundWarnsOnlyWhenTheContextIsUnknown()
        {
            Assert.Equal(NotFound, m_parser.GetQuickInfoSuggestions("Nope", new ContextData("v.xml", "Order", CompletionType.ViewBinding)).QuickInfo);
            // Number does exist on Order, but the context names an entity that is not indexed, so
            // the warning is added.
            Assert.Equal(NotFound + ContextWarning, m_parser.GetQuickInfoSuggestions("Number", new ContextData("v.xml", "Unknown", CompletionType.ViewBinding)).QuickInfo);
            // Entity names do not depend on the context, so no warning is added for them.
            Assert.Equal(NotFound, m_parser.GetQuickInfoSuggestions("Nope", new ContextData("v.xml", "Unknown", CompletionType.Entity)).QuickInfo);
        }

        [Fact]
        public void QuickInfoForNamedDefinitions()
        {
            var textsFile = m_definitions.PathOf(Path.Combine("Sales", "Texts.xml"));

            // The feature is reported from the core file, where Sales is declared, not from the
            // Sales folder.
            Assert.Equal($"Feature Sales, {m_coreFile}", m_parser.GetQuickInfoSuggestions("Sales", new ContextData("e.xml", null, CompletionType.Feature)).QuickInfo);
            Assert.Equal($"Enumeration OrderState, {m_orderFile}", m_parser.GetQuickInfoSuggestions("OrderState", new ContextData("e.xml", null, CompletionType.EntityAndEnumeration)).QuickInfo);
            Assert.Equal($"Entity Customer, {m_coreFile}", m_parser.GetQuickInfoSuggestions("Customer", new ContextData("e.xml", null, CompletionType.Entity)).QuickInfo);
            // Formatted texts report identifier and entity type, then the file, then the text on
            // separate lines; {{ and }} are escaped braces in the interpolated string.
            Assert.Equal($"FormattedText OrderTitle, Order\n{textsFile}\nOrder {{Number}}", m_parser.GetQuickInfoSuggestions("OrderTitle", new ContextData("v.xml", "Order", CompletionType.FormattedText)).QuickInfo);
        }

        [Fact]
        public void DefinitionOfADottedBindingInAView()
        {
            var (context, text) = AtCaret("Customer.Name", "Customer.Na$me");

            var definition = m_parser.GetDefinitionPath(text, context);

            Assert.Equal(m_coreFile, definition.FilePath);
            // Expects (12, 17), the start of Name="Name" in CoreEntities.
            Assert.Equal(Definitions.LineOf(Definitions.CoreEntities, "Name=\"Name\""), (definition.LineNumber, definition.LinePosition));
        }

        [Fact]
        public void DefinitionOfEachKind()
        {
            var order = new ContextData("v.xml", "Order", CompletionType.ViewBinding);

            Assert.Equal(Definitions.LineOf(Definitions.OrderEntity, "Name=\"Number\"").Line, m_parser.GetDefinitionPath("Number", order).LineNumber);
            Assert.Equal(Definitions.LineOf(Definitions.OrderEntity, "Name=\"Customer\"").Line, m_parser.GetDefinitionPath("Customer", order).LineNumber);
            Assert.Equal(m_definitions.PathOf(Path.Combine("Sales", "Texts.xml")), m_parser.GetDefinitionPath("OrderTitle", new ContextData("v.xml", "Order", CompletionType.FormattedText)).FilePath);
            Assert.Equal(Definitions.LineOf(Definitions.CoreEntities, "Name=\"Sales\"").Line, m_parser.GetDefinitionPath("Sales", new ContextData("e.xml", null, CompletionType.Feature)).LineNumber);
            // Only the file is compared; the enumeration is declared in the Order file.
            Assert.Equal(m_orderFile, m_parser.GetDefinitionPath("OrderState", new ContextData("e.xml", "Order", CompletionType.EntityAndEnumeration)).FilePath);
            Assert.Equal(Definitions.LineOf(Definitions.CoreEntities, "Name=\"Customer\"").Line, m_parser.GetDefinitionPath("Customer", new ContextData("e.xml", "Order", CompletionType.Entity)).LineNumber);
            // An unknown second part of a dotted path gives null instead of a partial match.
            Assert.Null(m_parser.GetDefinitionPath("Customer.Nope", order));
        }
    }
}
