using BrariTro.Common;
using BrariTro.Intellisense.Model;
using BrariTro.Intellisense.View;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Runtime.InteropServices;
namespace BrariTro.Intellisense.ViewModel
{
    /// <summary>
    /// This class processes the commands passed in by Visual Studio
    /// </summary>
    public class CompletionCommandHandler : IOleCommandTarget
    {
        /// <summary>
        /// Command id that requests an update of the completion
        /// </summary>
        private const uint UpdateCommandId = 107;

        /// <summary>
        /// This is the next command target on the chain
        /// </summary>
        private IOleCommandTarget m_nextCommandHandler;

        /// <summary>
        /// Property for the text view that is passed in through the ctor
        /// </summary>
        private ITextView m_textView;

        /// <summary>
        /// Completion handler provider that is used to handle the completion broker
        /// </summary>
        private CompletionCommandHandlerProvider m_provider;

        /// <summary>
        /// Session for the open completion set
        /// </summary>
        private ICompletionSession m_completionSession;

        /// <summary>
        /// Default Ctor for class, gets the text view adapter from Visual Studio and adds
        /// the command filter
        /// </summary>
        /// <param name="textViewAdapter"></param>
        /// <param name="textView"></param>
        /// <param name="provider"></param>
        public CompletionCommandHandler(IVsTextView textViewAdapter, ITextView textView, CompletionCommandHandlerProvider provider)
        {
            this.m_textView = textView;
            this.m_provider = provider;

            //add the command to the command chain
            textViewAdapter.AddCommandFilter(this, out this.m_nextCommandHandler);
        }

        /// <summary>
        /// Determines if a command is available if the command is supported
        /// </summary>
        /// <param name="pguidCmdGroup"></param>
        /// <param name="cCmds"></param>
        /// <param name="prgCmds"></param>
        /// <param name="pCmdText"></param>
        /// <returns></returns>
        public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
        {
            // Must be check when a method is called from UI thread
            ThreadHelper.ThrowIfNotOnUIThread(nameof(QueryStatus));

            return this.m_nextCommandHandler.QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText);
        }

        /// <summary>
        /// Executes a command, and depending on the command calls appropriate events
        /// </summary>
        /// <param name="pguidCmdGroup"></param>
        /// <param name="commandID"></param>
        /// <param name="nCmdexecopt"></param>
        /// <param name="pvaIn"></param>
        /// <param name="pvaOut"></param>
        /// <returns></returns>
        public int Exec(ref Guid pguidCmdGroup, uint commandID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            // Must be check when a method is called from UI thread
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Exec));

            // Execute the default command if this method is called during
            // execution of some other command from a SmartTagsAPI
            if (VsShellUtilities.IsInAutomationFunction(this.m_provider.ServiceProvider))
            {
                return m_nextCommandHandler.Exec(ref pguidCmdGroup, commandID, nCmdexecopt, pvaIn, pvaOut);
            }

            // Go To Definition opens the definition of the name at the caret; when none is found,
            // the command goes down the chain.
            if (pguidCmdGroup == VSConstants.GUID_VSStandardCommandSet97 && commandID == (uint)VSConstants.VSStd97CmdID.GotoDefn
                && this.TryGoToDefinition())
            {
                return VSConstants.S_OK;
            }

            // Get char sent in, this does not exist when it isn't a printable character
            char typedChar = char.MinValue;
            if (pguidCmdGroup == VSConstants.VSStd2K && commandID == (uint)VSConstants.VSStd2KCmdID.TYPECHAR)
            {
                // For TYPECHAR the input variant holds the character as a 16-bit value; every
                // other command leaves typedChar at char.MinValue, so the typed-character branches
                // below do not run for it.
                typedChar = (char)(ushort)Marshal.GetObjectForNativeVariant(pvaIn);
            }
            else if (IsUpdate(commandID))
            {
                // The update command only opens a new list; it never refilters one that is already
                // showing.
                if (IsCompletionSessionNullOrDismissed())
                {
                    this.TryTriggerCompletion();
                    if (IsCompletionSessionActive())
                    {
                        var spaceChar = ' ';
                        // A session opened right after a space is left unfiltered, so the whole
                        // list stays visible instead of being narrowed by empty applicable text.
                        // At the start of the document no character precedes the caret.
                        if (this.m_textView.Caret.Position.BufferPosition.Position == 0
                            || !(spaceChar.Equals((this.m_textView.Caret.Position.BufferPosition - 1).GetChar())))
                        {
                            this.m_completionSession.Filter();
                        }
                    }
                }
                
            }
            else if (IsCancel(commandID))
            {
                // If cancel is hit, dismiss the open session
                if (IsCompletionSessionActive())
                {
                    this.m_completionSession.Dismiss();
                }
            }
            else if (IsAccept(commandID))
            {
                if (IsCompletionSessionActive())
                {
                    // Returning here keeps Return or Tab from reaching the editor, so accepting a
                    // completion inserts no newline or tab.
                    if (this.CommitSession()) return VSConstants.S_OK;

                    // Nothing is selected, so the list closes and the key falls through to the
                    // editor as a normal keystroke.
                    this.m_completionSession.Dismiss();
                }
            }

            bool handled = false;
            // The command goes down the chain before the filtering below, so the typed or deleted
            // character is already in the buffer when the session filters.
            int hresult = this.m_nextCommandHandler.Exec(ref pguidCmdGroup, commandID, nCmdexecopt, pvaIn, pvaOut);


            if (IsTypedChar(typedChar))
            {
                if (IsCompletionSessionActive())
                {
                    this.m_completionSession.Filter();
                }
                else
                {
                    this.TryTriggerCompletion();
                    if (IsCompletionSessionActive())
                    {
                        this.m_completionSession.Filter();
                    }
                }

                var dotChar = '.';
                // A dot can end the session started above, so a second attempt is made to open a
                // list for the text after the dot.
                if (dotChar.Equals(typedChar) && IsCompletionSessionNullOrDismissed())
                {
                    this.TryTriggerCompletion();
                }

                // Typed characters and deletions return S_OK whatever the next handler returned.
                handled = true;
            }
            else if (IsDelete(commandID))
            {
                if (IsCompletionSessionActive())
                {
                    this.m_completionSession.Filter();
                }

                handled = true;
            }
            else if (IsWhiteSpace(typedChar))
            {
                if (IsCompletionSessionActive())
                {
                    this.m_completionSession.Dismiss();
                }
            }

            if (handled) return VSConstants.S_OK;
            return hresult;
        }

        /// <summary>
        /// Reads the context and the name at the caret as quick info does, and opens the file that
        /// defines the name with the caret on the definition
        /// </summary>
        /// <returns>False when no definition is found</returns>
        private bool TryGoToDefinition()
        {
            // Must be check when a method is called from UI thread
            ThreadHelper.ThrowIfNotOnUIThread(nameof(TryGoToDefinition));

            var snapshot = this.m_textView.TextBuffer.CurrentSnapshot;
            var position = this.m_textView.Caret.Position.BufferPosition.Position;
            var context = ParserUtils.GetCurrentContext(snapshot, position);
            var text = ParserUtils.FindRelevantText(snapshot, position, false);

            var definition = EntityParser.Instance.GetDefinitionPath(text, context);
            if (definition == null)
            {
                return false;
            }

            VsShellUtilities.OpenDocument(this.m_provider.ServiceProvider, definition.FilePath, VSConstants.LOGVIEWID.TextView_guid,
                out _, out _, out _, out IVsTextView view);
            // The definition's line and position are 1-based, the text view's are 0-based.
            view.SetCaretPos(definition.LineNumber - 1, definition.LinePosition - 1);
            return true;
        }

        private bool CommitSession()
        {
            // Commit happens only when an item of the selected set is selected; otherwise the
            // caller dismisses the session instead.
            if (m_completionSession.SelectedCompletionSet.SelectionStatus.IsSelected)
            {
                m_completionSession.Commit();
                return true;
            }

            return false;
        }

        private bool IsCompletionSessionActive()
        {
            return m_completionSession != null && !m_completionSession.IsDismissed;
        }

        /// <summary>
        /// The active session is null or dismissed
        /// </summary>
        /// <returns></returns>
        private bool IsCompletionSessionNullOrDismissed()
        {
            return m_completionSession == null || m_completionSession.IsDismissed;
        }

        private static bool IsDelete(uint commandID)
        {
            return commandID == (uint)VSConstants.VSStd2KCmdID.BACKSPACE
                || commandID == (uint)VSConstants.VSStd2KCmdID.DELETE;
        }

        private static bool IsTypedChar(char typedChar)
        {
            var dotChar = '.';

            // Only letters, digits and the dot start or refine completion; char.MinValue marks a
            // command that was not a typed character.
            return !typedChar.Equals(char.MinValue) && (char.IsLetterOrDigit(typedChar) || dotChar.Equals(typedChar));
        }

        private static bool IsAccept(uint commandID)
        {
            return commandID == (uint)VSConstants.VSStd2KCmdID.RETURN || commandID == (uint)VSConstants.VSStd2KCmdID.TAB;
        }

        private static bool IsMoveCaret(uint commandID)
        {
            return commandID == (uint)VSConstants.VSStd2KCmdID.UP || commandID == (uint)VSConstants.VSStd2KCmdID.DOWN;
        }

        private static bool IsCancel(uint commandID)
        {
            return commandID == (uint)VSConstants.VSStd2KCmdID.CANCEL || commandID == (uint)VSConstants.VSStd2KCmdID.UNDO;
        }

        private static bool IsUpdate(uint commandID)
        {
            return commandID == UpdateCommandId;
        }

        private static bool IsStartChar(char typedChar)
        {
            var dotChar = '.';
            return dotChar.Equals(typedChar);
        }

        private static bool IsWhiteSpace(char typedChar)
        {
            return char.IsWhiteSpace(typedChar);
        }

        /// <summary>
        /// Attempt to trigger the completion broker and see if it succeeds
        /// </summary>
        /// <returns></returns>
        private void TryTriggerCompletion()
        {
            // Get the completion Type of the document
            var snapshot = this.m_textView.TextBuffer.CurrentSnapshot;
            var position = this.m_textView.Caret.Position.BufferPosition;
            // The character just before the caret decides the completion kind; at position 0 the
            // caret position itself is used so it never goes below the buffer start.
            position = (position <= 0) ? position : position - 1;

            var completionType = ParserUtils.GetCompletionType(snapshot, position);

            // Don't call completion if there is no completion type
            if (completionType != CompletionType.None)
            {
                this.TriggerCompletion();
            }
        }

        /// <summary>
        /// This method triggers the completion broker to pop up the Intellisense
        /// </summary>
        /// <returns></returns>
        private bool TriggerCompletion()
        {
            // the caret must be in a non-projection location 
            SnapshotPoint? caretPoint =
            m_textView.Caret.Position.Point.GetPoint(
            textBuffer => (!textBuffer.ContentType.IsOfType("projection")), PositionAffinity.Predecessor);

            if (!caretPoint.HasValue)
            {
                return false;
            }

            //Check for current completion, this is important so only a single instance of Intellisense popup
            //is present at any given time
            if (!m_provider.CompletionBroker.IsCompletionActive(m_textView))
            {
                // The tracking point uses positive tracking so text typed at the caret stays
                // inside the session's span.
                m_completionSession = m_provider.CompletionBroker.CreateCompletionSession(m_textView,
                    caretPoint.Value.Snapshot.CreateTrackingPoint(caretPoint.Value.Position, PointTrackingMode.Positive),
                    true);
            }
            else
            {
                // Reusing the broker's open session keeps only one completion popup per view.
                m_completionSession = this.m_provider.CompletionBroker.GetSessions(this.m_textView).First();
            }

            // Start the completion session
            this.TryStartSession();

            return true;
        }

        /// <summary>
        /// This methods tries to start the provided session
        /// </summary>
        private void TryStartSession()
        {
            // The handler is attached on every call, so each trigger on a reused session adds
            // another subscription; OnSessionDismissed removes only one of them.
            this.m_completionSession.Dismissed += this.OnSessionDismissed;

            if (!this.m_completionSession.IsStarted)
            {
                this.m_completionSession.Start();
            }
        }

        /// <summary>
        /// This method disposes the completion session and sets it to null, this lets the garbage collector
        /// know that is is ready to be removed from the heap
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnSessionDismissed(object sender, EventArgs e)
        {
            // Clearing the field lets the IsCompletionSession checks see no session until the next
            // trigger.
            m_completionSession.Dismissed -= this.OnSessionDismissed;
            this.m_completionSession = null;
        }
    }    
}
