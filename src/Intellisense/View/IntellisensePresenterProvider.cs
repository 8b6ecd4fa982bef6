using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;

namespace BrariTro.Intellisense.View
{
    /// <summary>
    /// Registered for XML before the default presenter, so completion sessions show the
    /// IntellisensePresenterControl; other sessions keep their default presenter.
    /// </summary>
    [Export(typeof(IIntellisensePresenterProvider))]
    [ContentType("XML")]
    [Order(Before = "default")]
    [Name("XML Intellisense Presenter")]
    internal class IntellisensePresenterProvider : IIntellisensePresenterProvider
    {
        public IIntellisensePresenter TryCreateIntellisensePresenter(IIntellisenseSession session)
        {
            if (session is ICompletionSession completionSession)
            {
                return new IntellisensePresenterControl(completionSession);
            }

            return null;
        }
    }
}
