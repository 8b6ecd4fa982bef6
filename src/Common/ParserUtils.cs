/*
 * Inspects the editor snapshot text around a caret position to decide what completion or quick
 * info applies, and in which entity, list and feature context. GetCurrentContext is the main entry
 * point: it gathers the document path, an entity context, an enclosing list binding, a completion
 * type and an active feature name into a ContextData. The checks are regular expressions run over
 * the whole text or the text before the caret, not an XML parse, so elements are matched by name
 * and counted rather than truly nested. FindRelevantText separately extracts the word under the
 * caret, and the path helpers split on backslashes.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BrariTro.Common
{
    public class ParserUtils
    {
        /// <summary>
        /// Allowed inside a relevant word, so a dotted path such as "Order.Customer" is returned as
        /// one piece.
        /// </summary>
        public static readonly char RelevantTextSubEntrySeparationCharacter = '.';

        public static readonly string[] ListTags = new string[]
        {
            "List",
            "TranslationList"
        };

        /// <summary>
        /// If any still-open element has one of these names, GetEntityContextType maps the
        /// attribute being typed to a completion type.
        /// </summary>
        public static readonly string[] AllAttributeTags = new string[]
        {
            "Properties",
            "OrderOptions",
            "Filters",
            "Validators",
            "ActionValidators",
            "PropertyDependencies",
            "Button",
            "NavigateToRegisterCommand",
            "NavigateToCardCommand",
            "ExecuteCommand",
            "NavigateCommand",
            "CommandReference"
        };

        /// <summary>
        /// Used as still-open parents in GetActiveFeatureName, joined with "|" into a regex
        /// alternation in GetFeatureName, and paired with a FeatureName attribute to give Feature
        /// completion.
        /// </summary>
        public static readonly string[] AllFeatureTags = new string[]
        {
            "Entity",
            "EntityExtension",
            "CardViewExtension",
            "CardView",
            "RegisterViewExtension",
            "RegisterView",
            "Enumeration",
            "FormattedTexts"
        };

        /// <summary>
        /// Walks backward from the caret, including the caret character, then reverses the
        /// collected characters to restore order, then walks forward from the next character.
        /// Completion keeps dots on both sides, while quick info stops at the first dot after the
        /// caret. Example: in "a.Name" with the caret on 'N' (index 2), the backward pass gives
        /// "a.N" and the forward pass adds "ame".
        /// </summary>
        public static string FindRelevantText(ITextSnapshot snapshot, int currentCaretPosition, bool isCompletion)
        {
            var actPosition = currentCaretPosition;
            var relevantTextChars = new List<char>();

            while (actPosition >= 0 && IsRelevantChar(snapshot[actPosition]))
                relevantTextChars.Add(snapshot[actPosition--]);
            relevantTextChars.Reverse();

            actPosition = currentCaretPosition + 1;

            if (isCompletion)
            {
                if (snapshot.Length > actPosition)
                    while (actPosition < snapshot.Length && IsRelevantChar(snapshot[actPosition]))
                        relevantTextChars.Add(snapshot[actPosition++]);
            }
            else
                while (actPosition < snapshot.Length && QuickInfoIsRelevantChar(snapshot[actPosition]))
                    relevantTextChars.Add(snapshot[actPosition++]);


            return new string(relevantTextChars.ToArray());
        }

        /// <summary>
        /// The first matching check wins, and Binding is tested first. When no bracket or BasedOn
        /// pattern applies, the element and attribute analysis decides.
        /// </summary>
        public static CompletionType GetCompletionType(ITextSnapshot snapshot, int currentCaretPosition)
        {
            if (IsInBracketWithBinding(snapshot, currentCaretPosition))
                return CompletionType.ViewBinding;

            if (IsInBracketWithFormattedTextEntity(snapshot, currentCaretPosition))
                return CompletionType.FormattedTextAndProperty;

            if (IsInBracketWithFormattedText(snapshot, currentCaretPosition))
                return CompletionType.FormattedText;

            if (IsInBasedOnWithEntity(snapshot, currentCaretPosition))
                return CompletionType.Entity;

            return GetEntityContextType(snapshot, currentCaretPosition);
        }

        /// <summary>
        /// Right-to-left matching finds the last '&lt;' before the caret. If that is a closing tag
        /// such as "&lt;/Foo", the group is empty because '/' is not a word character.
        /// </summary>
        private static string GetCurrentElement(string text)
            => Regex.Match(text, "<(\\w*)?", RegexOptions.RightToLeft).Groups[1].Value;


        /// <summary>
        /// Approximates the elements still open. It collects every "&lt;name", removes one
        /// occurrence for each closing tag and each self-closing tag, and leaves the rest in
        /// document order. List.Remove drops only the first equal entry. Each "&lt;/" also adds an
        /// empty name, so "&lt;A&gt;\n&lt;C&gt;&lt;/C&gt;\n&lt;D" yields A, an empty string and D.
        /// </summary>
        private static List<string> GetParentElements(string text)
        {
            var openTags = new List<string>();
            var closeTags = new List<string>();
            var independentTags = new List<string>();

            Regex.Matches(text, "<(\\w*)?").OfType<Match>().ToList().ForEach(m => openTags.Add(m.Groups[1].Value));
            Regex.Matches(text, "</(\\w*)?").OfType<Match>().ToList().ForEach(m => closeTags.Add(m.Groups[1].Value));
            Regex.Matches(text, "<(\\w*).*?/>").OfType<Match>().ToList().ForEach(m => independentTags.Add(m.Groups[1].Value));
            closeTags.ForEach(t => openTags.Remove(t));
            independentTags.ForEach(t => openTags.Remove(t));
            return openTags;
        }

        /// <summary>
        /// If any open element is an attribute tag, the attribute whose value is being typed picks
        /// the type. Otherwise, a FeatureName attribute on a feature element gives Feature
        /// completion, and anything else gives None.
        /// </summary>
        private static CompletionType GetEntityContextType(ITextSnapshot snapshot, int currentCaretPosition)
        {
            var textBeforeCaret = snapshot.GetText().Substring(0, currentCaretPosition);
            var attributeTag = GetAttribute(snapshot, currentCaretPosition);

            var lastAttributeTag = GetParentElements(textBeforeCaret).FirstOrDefault(r => AllAttributeTags.Any(t => t == r));

            if (lastAttributeTag != null)
            {
                switch (attributeTag)
                {
                    case "Properties":
                    case "SourceProperty":
                    case "TargetProperty":
                    case "DependsOn":
                    case "Property":
                    case "PropertyName":
                        return CompletionType.Property;

                    case "OrderingName":
                        return CompletionType.OrderOption;

                    case "FilterName":
                    case "MetaFilter":
                        return CompletionType.Filter;

                    case "ValidatorGroup":
                        return CompletionType.ActionValidator;

                    case "Type":
                        return CompletionType.EntityAndEnumeration;

                    case "Entity":
                        return CompletionType.Entity;
                }
            }

            var currentElement = GetCurrentElement(textBeforeCaret);

            foreach (var tag in AllFeatureTags)
            {
                if (currentElement == tag && attributeTag == "FeatureName")
                    return CompletionType.Feature;
            }

            return CompletionType.None;
        }

        private static bool IsInElement(string text, int caretPos, string elementTag)
        {
            var start = Regex.Match(text.Substring(0, caretPos), $"(?s)<{elementTag}.*?>", RegexOptions.RightToLeft);
            var end = Regex.Match(text.Substring(caretPos), $"(?s)</{elementTag}.*?>");

            var startPosition = text.LastIndexOf(start.Value, caretPos) + start.Length;
            var endPosition = text.IndexOf(end.Value, text.LastIndexOf(start.Value, caretPos));

            return !string.IsNullOrEmpty(start.Value) && caretPos > startPosition && caretPos < endPosition;
        }

        /// <summary>
        /// Returns the text from the last startChar before the caret through the caret character
        /// itself. Example: for `a="x"` with the caret at 3 and startChar '=', first is 1 and
        /// length is 3, giving `="x`. Returns an empty string when no such character precedes the
        /// caret.
        /// </summary>
        private static string GetCurrentStringOfPosition(ITextSnapshot snapshot, int currentCaretPosition, char startChar)
        {
            var text = snapshot.GetText();
            var first = text.Substring(0, currentCaretPosition).LastIndexOf(startChar.ToString());

            if (first == -1)
                return "";

            var length = currentCaretPosition - first + 1;
            return text.Substring(first, length);
        }

        /// <summary>
        /// Finds the attribute whose opening quote has no closing quote after it, meaning its value
        /// is still being typed. Right-to-left picks the last one: in `&lt;X A="1" B="` it returns
        /// "B". Returns null rather than empty when there is none.
        /// </summary>
        private static string GetAttribute(ITextSnapshot snapshot, int currentCaretPosition)
        {
            var text = GetCurrentStringOfPosition(snapshot, currentCaretPosition, '<');
            var attribute = Regex.Match(text, @"(\w*)(?:\s*)?=(?:\s*)?""(?!.*?"")", RegexOptions.RightToLeft).Groups[1].Value;

            if (!string.IsNullOrEmpty(attribute))
                return attribute;

            return null;
        }

        private static bool IsInBracketWithBinding(ITextSnapshot snapshot, int currentCaretPosition)
        {
            var text = GetCurrentStringOfPosition(snapshot, currentCaretPosition, '=');

            // Matches a value being typed such as `="{Binding Order.Cust`, where the trailing $
            // pins the match to the caret.
            return Regex.IsMatch(text, @"=\s*""\s*{\s*Binding\s*(?:\w+\.)*\w*$");
        }

        private static bool IsInBracketWithFormattedText(ITextSnapshot snapshot, int currentCaretPosition)
        {
            var text = GetCurrentStringOfPosition(snapshot, currentCaretPosition, '=');

            // Matches `{FormattedText` followed by an optional word, which may end in a dot.
            return Regex.IsMatch(text, @"=(?:\s*)?""(?:\s*)?{(?:\s*)?FormattedText(?:\s*)?(?:\w*\.|\w*)?$");
        }

        private static bool IsInBracketWithFormattedTextEntity(ITextSnapshot snapshot, int currentCaretPosition)
        {
            var text = GetCurrentStringOfPosition(snapshot, currentCaretPosition, '=');

            // Matches a caret just after "{{" following FormattedText, so it completes inside a
            // placeholder.
            return Regex.IsMatch(text, @"=(?:\s*)?""(?:\s*)?{(?:\s*)?FormattedText.*?{{(?:\s*)?$");
        }

        private static bool IsInBasedOnWithEntity(ITextSnapshot snapshot, int currentCaretPosition)
        {
            var text = GetCurrentStringOfPosition(snapshot, currentCaretPosition, '<');

            // Matches an Entity element whose BasedOn value is still open at the caret.
            return Regex.IsMatch(text, @"<(?:\s*)?Entity(?:.*)?BasedOn(?:\s*)?=(?:\s*)?""(\w*)?$");
        }

        /// <summary>
        /// Takes the last List or TranslationList opening tag before the caret whose Value is a
        /// Binding, then the first closing list tag after it. It returns the bound name only if the
        /// caret lies strictly between the two tags.
        /// </summary>
        private static string GetListContext(ITextSnapshot snapshot, int currentPoint)
        {
            var text = snapshot.GetText();
            var activeList = GetListContext(text.Substring(0, currentPoint));
            var activeListEnd = GetListClosed(text.Substring(text.IndexOf(activeList.Value)));

            if (currentPoint > text.IndexOf(activeList.Value) + activeList.Length && currentPoint < text.IndexOf(activeListEnd.Value, text.IndexOf(activeList.Value)) + activeListEnd.Length)
                return activeList.Groups[2].Value;

            return null;
        }

        /// <summary>
        /// Each part rescans the snapshot text on its own, so the parts do not depend on the order
        /// in which they are computed.
        /// </summary>
        public static ContextData GetCurrentContext(ITextSnapshot snapshot, int currentPoint)
        {
            var documentPath = GetDocumentPath(snapshot);
            var context = GetContext(snapshot, currentPoint);
            var listContext = GetListContext(snapshot, currentPoint);
            var completionType = ParserUtils.GetCompletionType(snapshot, currentPoint);
            var featureName = GetActiveFeatureName(snapshot, currentPoint);
            return new ContextData(documentPath, context, completionType, featureName, listContext);
        }

        private static string GetDocumentPath(ITextSnapshot snapshot)
        {
            // The path comes from the buffer's property bag. Buffers without an ITextDocument
            // yield null.
            if (snapshot.TextBuffer.Properties.TryGetProperty(typeof(ITextDocument), out ITextDocument document))
            {
                if (document != null)
                    return document.FilePath;
            }
            return null;
        }

        /// <summary>
        /// Takes the value of the nearest `Entity="...` text before the caret. This is used as the
        /// context when the caret is in a MetaFilter value.
        /// </summary>
        private static string GetNavigationEntity(ITextSnapshot snapshot, int currentPoint)
            => Regex.Match(snapshot.GetText().Substring(0, currentPoint), "Entity(?:\\s*)?=(?:\\s*)?\"(?:\\s*)?(\\w*)?", RegexOptions.RightToLeft).Groups[1].Value;

        /// <summary>
        /// A feature name is looked up only while some feature element is still open before the
        /// caret.
        /// </summary>
        private static string GetActiveFeatureName(ITextSnapshot snapshot, int currentPoint)
        {
            var isFeature = GetParentElements(snapshot.GetText().Substring(0, currentPoint)).Any(f => AllFeatureTags.Contains(f));

            if (isFeature)
                return GetFeatureName(snapshot, currentPoint);

            return null;
        }

        private static string GetFeatureName(ITextSnapshot snapshot, int currentPoint)
        {
            var text = snapshot.GetText();
            var allFeatures = string.Join("|", AllFeatureTags);
            // The greedy [\s\S]* lets the match span lines between the feature tag and
            // FeatureName. Group 2 holds the name.
            return Regex.Match(text.Substring(0, currentPoint), "<(?:\\s*)?(" + allFeatures + ")(?:[\\s\\S]*)?FeatureName(?:\\s*)?=(?:\\s*)?\"(?:\\s*)?(\\w*)?", RegexOptions.RightToLeft).Groups[2].Value;
        }

        /// <summary>
        /// Precedence runs from the file-level EntityType or ParentViewName, to the nearest Entity
        /// Name, to the nearest EntityExtension Target. A MetaFilter attribute overrides all of
        /// them with the navigation entity.
        /// </summary>
        private static string GetContext(ITextSnapshot snapshot, int currentPoint)
        {
            var text = snapshot.GetText();
            var context = GetFileContext(GetRootElement(text));

            if (string.IsNullOrEmpty(context))
                context = GetEntityContext(text.Substring(0, currentPoint));

            if (string.IsNullOrEmpty(context))
                context = GetEntityExtensionContext(text.Substring(0, currentPoint));

            var attribute = GetAttribute(snapshot, currentPoint);
            if (attribute == "MetaFilter")
                return GetNavigationEntity(snapshot, currentPoint);

            return context;
        }

        /// <summary>
        /// Drops the last backslash-separated segment and keeps a trailing backslash. "C:\a\b.sln"
        /// gives "C:\a\", and a path without backslashes gives "".
        /// </summary>
        public static string GetFilePathFromSolution(string solutionPath)
        {
            var pathParts = solutionPath.Split('\\');
            var sb = new System.Text.StringBuilder();
            for (int i = 0, length = pathParts.Count() - 1; i < length; i++)
            {
                sb.Append(pathParts[i]);
                sb.Append("\\");
            }
            return sb.ToString();
        }

        public static string GetFileName(string filePath)
        {
            if (!string.IsNullOrEmpty(filePath))
                return filePath.Split('\\').Last();

            return null;
        }

        public static string GetNameFromPath(string filePath)
        {
            // Keeps the last segment up to its first dot, so "Order.Entity.xml" gives "Order".
            if (!string.IsNullOrEmpty(filePath))
                return filePath.Split('\\').Last().Split('.').First();

            return null;
        }

        private static string GetEntityExtensionContext(string text)
            => Regex.Match(text, "(\\bEntityExtension\\b).*?Target=\"(\\w*)\"", RegexOptions.RightToLeft).Groups[2].Value;

        private static string GetEntityContext(string text)
            => Regex.Match(text, "(\\bEntity\\b).*?\\sName=\"(\\w*)?\"", RegexOptions.RightToLeft).Groups[2].Value;

        /// <summary>
        /// Returns everything from the first '&lt;' to the first "/&gt;" in the whole text, even
        /// across lines.
        /// </summary>
        private static string GetRootElement(string text)
            => Regex.Match(text, @"<([\s\S]*?)\/>").Value;

        /// <summary>
        /// Example: EntityType="Sales:OrderCardView" becomes "Sales:Order" after the Replace calls,
        /// and the last ':' segment gives "Order".
        /// </summary>
        private static string GetFileContext(string text)
            => Regex.Match(text, "(EntityType|ParentViewName)(?:\\s*)?=(?:\\s*)?\"((:|\\w)*?)\"").Groups[2].Value.Replace("CardView", "").Replace("RegisterView", "").Split(':').Last();

        /// <summary>
        /// The outer match finds the last list opening tag, even across lines. The inner match
        /// requires its Value to start with `{Binding`, and group 2 captures the bound name.
        /// </summary>
        private static Match GetListContext(string text)
            => Regex.Match(Regex.Match(text, "(?s)<(List|TranslationList).*?>", RegexOptions.RightToLeft).Value, @"^<(?:\s*)?(List|TranslationList)(?:.*?)Value(?:\s*)?=(?:\s*)?""(?:\s*)?{(?:\s*)?Binding(?:\s*)?(\w*)");

        /// <summary>
        /// Finds the first list closing tag in the given text, even across lines.
        /// </summary>
        private static Match GetListClosed(string text)
            => Regex.Match(text, "(?s)</(List|TranslationList).*?>");


        private static bool IsRelevantChar(char c) => char.IsLetterOrDigit(c) || RelevantTextSubEntrySeparationCharacter.Equals(c);

        private static bool QuickInfoIsRelevantChar(char c) => char.IsLetterOrDigit(c);
    }
}
