/*
 * Carries the editing context a lookup runs in: the active file, entity and list entity, the
 * feature, and the kind of completion. Feature and list entity are null when omitted.
 */
namespace BrariTro.Common
{
    public class ContextData
    {
        public string ActiveFileName { get; set; }
        public string ActiveEntity { get; set; }
        public string ActiveListEntity { get; set; }
        public string FeatureName { get; set; }
        public CompletionType ContextType { get; set; }

        public ContextData(string activeFileName, string activeEntity, CompletionType contextType, string featureName = null, string activeListEntity = null)
        {
            ActiveFileName = activeFileName;
            ActiveEntity = activeEntity;
            ActiveListEntity = activeListEntity;
            ContextType = contextType;
            FeatureName = featureName;
        }
    }
}
