using BrariTro.Intellisense.View;
using BrariTro.Intellisense.Model;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text.Editor;
using System.ComponentModel.Composition;

namespace BrariTro.Intellisense.ViewModel
{
    /// <summary>
    /// Creates the completion command handler for editable XML text views
    /// </summary>
    [Export(typeof(IVsTextViewCreationListener))]
    [ContentType("XML")]
    [Name("XML Intellisense Extension")]
    [TextViewRole(PredefinedTextViewRoles.Editable)]
    public class CompletionCommandHandlerProvider : IVsTextViewCreationListener
    {
        /// <summary>
        /// VSPackage service provider.
        /// </summary>
        private SVsServiceProvider m_serviceProvider = null;

        /// <summary>
        /// Get or Set the visual studio service handler
        /// </summary>
        private VisualStudioServiceHandler ServiceHandler { get; set; }

        /// <summary>
        ///  Gets or Sets the visual studio editor service
        /// </summary>
        [Import]
        internal IVsEditorAdaptersFactoryService AdapterService { get; set; }

        /// <summary>
        /// Gets or Sets the visual studion completion broker
        /// </summary>
        [Import]
        internal ICompletionBroker CompletionBroker { get; set; }

        /// <summary>
        /// Gets or Sets the visual studio service provider
        /// </summary>
        [Import]
        internal SVsServiceProvider ServiceProvider
        {
            get
            {
                return this.m_serviceProvider;
            }
            set
            {
                // Must be check when a value to this property is setting
                ThreadHelper.ThrowIfNotOnUIThread(nameof(this.ServiceProvider));

                // The shared service handler gets the provider as soon as MEF injects it, so other
                // code can reach services through the singleton.
                this.ServiceHandler = VisualStudioServiceHandler.Instance;
                VisualStudioServiceHandler.Instance.ServiceProvider = value;
                this.m_serviceProvider = value;
            }
        }

        /// <summary>
        /// This method is called when a new text view is created in the XML editor.
        /// Since XML is an open concept, this is the event handler that most closely replicates
        /// content types
        /// </summary>
        /// <param name="textViewAdapter"></param>
        public void VsTextViewCreated(IVsTextView textViewAdapter)
        {
            // Adapters that have no WPF text view are ignored.
            var textView = AdapterService.GetWpfTextView(textViewAdapter);

            // Check for null text view adapter
            if (textView == null) return;

            // Load command handler
            CompletionCommandHandler Filter() => new CompletionCommandHandler(textViewAdapter, textView, this);
            // The singleton property makes sure each view gets only one handler, so the command
            // filter is not chained twice when the callback runs again for the same view.
            textView.Properties.GetOrCreateSingletonProperty(Filter);
        }
    }
}
