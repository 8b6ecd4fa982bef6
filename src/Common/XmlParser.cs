using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace BrariTro.Common
{
    /// <summary>
    /// The XmlParser class is used to parse the files that match with a given search pattern.
    /// </summary>
    public class XmlParser
    {
        // Namespaces that are used to read the elements in the XML files.
        readonly XNamespace EntityNameSpace = "http://schemas.example/EntityMetaSchema.xsd";
        readonly XNamespace FormattedTextNameSpace = "http://schemas.example/FormattedTextDefinitionSchema.xsd";
        readonly XNamespace ViewNameSpace = "http://schemas.example/ViewDefinitionSchema.xsd";
        const int NumberOfRetries = 10;
        const int DelayOnRetry = 500;

        /// <summary>
        /// The list is kept by reference, so changes the caller makes to it show up in later
        /// searches.
        /// </summary>
        List<string> m_resourcePaths;

        /// <summary>
        /// .ctor for the XmlParser class.
        /// </summary>
        /// <param name="resourcePaths">List of resource paths for which the search is done.</param>
        public XmlParser(List<string> resourcePaths)
        {
            m_resourcePaths = resourcePaths;
        }

        /// <summary>
        /// Gets all the file paths fromt the given resource paths matching with the given search pattern.
        /// </summary>
        /// <param name="searchPattern">The search pattern for which the search is done.</param>
        /// <returns>Array with paths of the files matching the given file pattern.</returns>
        public string[] GetFilesInAllDirectories(string searchPattern)
        {
            // Returns null rather than an empty array, both when no resource paths are set and
            // when nothing matches. GetDataOutOfFiles accepts null and returns empty dictionaries
            // for it.
            if (m_resourcePaths != null && m_resourcePaths.Count > 0)
            {
                string[] files = new string[] { };

                foreach (var path in m_resourcePaths)
                {
                    // The "Test" filter matches anywhere in the full path, folders included, and
                    // is case-sensitive. Files found under two overlapping resource paths are kept
                    // twice, so the same file can be parsed twice.
                    files = files.Concat(Directory.EnumerateFiles(path, searchPattern, SearchOption.AllDirectories).Where(name => !name.Contains("Test")).ToArray()).ToArray();
                }
                if (files.Count() == 0)
                {
                    return null;
                }
                return files;
            }
            return null;
        }

        /// <summary>
        /// Creates a CompletionData object out of the given FileBase files.
        /// </summary>
        /// <param name="files">Array of FileBase files out of which the data is extracted.</param>
        /// <returns>CompletionData object that holds all the match dictionaries found from the given files.</returns>
        public CompletionData GetDataOutOfFiles(string[] files)
        {
            Dictionary<string, Feature> features = new Dictionary<string, Feature>();
            Dictionary<string, Entity> entities = new Dictionary<string, Entity>();
            Dictionary<string, Enumeration> enumerations = new Dictionary<string, Enumeration>();
            Dictionary<string, FormattedText> formattedTexts = new Dictionary<string, FormattedText>();
            Dictionary<string, View> views = new Dictionary<string, View>();

            if (files != null)
            {
                foreach (var file in files)
                {
                    FileBase fileBase = CreateFileBaseOutOfFile(file);
                    if (fileBase != null)
                    {
                        // Passing false skips the SubEntity marking for each file. A property's
                        // type may name an entity defined in a file read later, so the marking
                        // runs once, at the end, over the full set.
                        entities = UpdateEntities(entities, fileBase, false);
                        enumerations = UpdateEnumerations(enumerations, fileBase);
                        formattedTexts = UpdateFormattedTexts(formattedTexts, fileBase);
                        features = UpdateFeatures(features, fileBase);
                        views = UpdateViews(views, fileBase);
                    }
                }
                // First add and update the entity properties
                entities = UpdateEntityProperties(entities);
                // Add properties from some entities to other entities
                entities = AddBasedOnProperties(entities);
                // Add parent features
                features = AddParentFeatures(features);
            }
            // The returned dictionaries are never null. They are empty when files is null or when
            // nothing parsed.
            return new CompletionData() { Entities = entities, Enumerations = enumerations, FormattedTexts = formattedTexts, Views = views, Features = features };
        }

        /// <summary>
        /// Adds to and updates the dictionaries in the given CompletionData object.
        /// </summary>
        /// <param name="data">CompletionData object that holds all the match dictionaries.</param>
        /// <param name="fileBase">Fileabse object that holds the data out of a single XML file.</param>
        /// <returns>Updated CompletionData object.</returns>
        public CompletionData UpdateAll(CompletionData data, FileBase fileBase)
        {
            // UpdateEntities uses its default here and re-marks the SubEntity properties.
            // AddBasedOnProperties and AddParentFeatures are not rerun, so inherited properties
            // and parent links are not refreshed for the added file.
            data.Entities = UpdateEntities(data.Entities, fileBase);
            data.Enumerations = UpdateEnumerations(data.Enumerations, fileBase);
            data.FormattedTexts = UpdateFormattedTexts(data.FormattedTexts, fileBase);
            data.Features = UpdateFeatures(data.Features, fileBase);
            data.Views = UpdateViews(data.Views, fileBase);

            return data;
        }

        /// <summary>
        /// Creates a FileBase object out of a single XML file.
        /// </summary>
        /// <param name="file">XML file which is used to create a FileBase object.</param>
        /// <returns>A FileBase object out of a single XML file.</returns>
        public FileBase CreateFileBaseOutOfFile(string file)
        {
            FileBase fileBase = new FileBase(new FileData(file));

            // Up to ten attempts with 500 ms between them, so a locked file can block the calling
            // thread for about five seconds. The filters on the catches always hold inside the
            // loop. After the last failed attempt the loop ends and the FileBase is returned
            // holding no parsed data.
            for (int i = 1; i <= NumberOfRetries; ++i)
            {
                try
                {
                    using (XmlReader reader = XmlReader.Create(file))
                    {
                        // SetLineInfo is what makes the IXmlLineInfo casts below report real
                        // positions. Without it every LineNumber and LinePosition would be 0.
                        XDocument doc = XDocument.Load(reader, LoadOptions.SetLineInfo);

                        // Use the names of the elements to find the proper elements.

                        // Kaikki entit
                        IEnumerable<XElement> elements = doc.Descendants(EntityNameSpace + "Entity");
                        IEnumerable<XElement> extensionElements = doc.Descendants(EntityNameSpace + "EntityExtension");
                        // Kaikki enumeraatiot
                        IEnumerable<XElement> enumerationElements = doc.Descendants(EntityNameSpace + "Enumeration");
                        // Kaikki formatoidut tekstit
                        IEnumerable<XElement> formattedTextElements = doc.Descendants(FormattedTextNameSpace + "FormattedTexts");
                        // Kaikki featuret
                        IEnumerable<XElement> featureElements = doc.Descendants(EntityNameSpace + "Feature");
                        // Kaikki rekisterinäkymät
                        IEnumerable<XElement> registerViewElements = doc.Descendants(ViewNameSpace + "RegisterView");
                        IEnumerable<XElement> registerViewExtensionElements = doc.Descendants(ViewNameSpace + "RegisterViewExtension");
                        // Kaikki korttinäkymät
                        IEnumerable<XElement> cardViewElements = doc.Descendants(ViewNameSpace + "CardView");
                        IEnumerable<XElement> cardViewExtensionElements = doc.Descendants(ViewNameSpace + "CardViewExtension");

                        // Read all data from all the element types and add them to separate dictionaries.
                        fileBase.CompletionData.Entities = ReadEntityElement(elements, "Name", file);

                        // The extension elements are put on a separate FileBase and updated so that their properties are added to already existing entities.
                        FileBase extensionFileBase = new FileBase(new FileData(file));
                        // Extensions are keyed by their Target attribute. Merging them into this
                        // file's entities appends their properties to the target. A target that is
                        // not defined in this same file is added as its own entry, with no
                        // EntityFile.
                        extensionFileBase.CompletionData.Entities = ReadEntityElement(extensionElements, "Target", file);
                        fileBase.CompletionData.Entities = UpdateEntities(fileBase.CompletionData.Entities, extensionFileBase);

                        fileBase.CompletionData.Enumerations = ReadEnumerationElement(enumerationElements, file);
                        fileBase.CompletionData.FormattedTexts = ReadFormattedTextElement(formattedTextElements, file);
                        fileBase.CompletionData.Features = ReadFeatureElement(featureElements, file);
                        // Every view kind goes into the same dictionary, keyed by file name. A
                        // file may therefore hold at most one view element across all four kinds:
                        // a second one makes Dictionary.Add throw ArgumentException. The catches
                        // below do not handle that exception, so it propagates to the caller.
                        fileBase.CompletionData.Views = AddViews(fileBase.CompletionData.Views, registerViewElements, file, ViewType.Register);
                        fileBase.CompletionData.Views = AddViews(fileBase.CompletionData.Views, registerViewExtensionElements, file, ViewType.RegisterExtension);
                        fileBase.CompletionData.Views = AddViews(fileBase.CompletionData.Views, cardViewElements, file, ViewType.Card);
                        fileBase.CompletionData.Views = AddViews(fileBase.CompletionData.Views, cardViewExtensionElements, file, ViewType.CardExtension);
                        break;
                    }
                }
                catch (IOException) when (i <= NumberOfRetries)
                {
                    // The file may be locked by another process.
                    // Just wait it out... it will pass.
                    Thread.Sleep(DelayOnRetry);
                }
                catch (UnauthorizedAccessException) when (i <= NumberOfRetries)
                {
                    Thread.Sleep(DelayOnRetry);
                }
                catch (XmlException)
                {
                    // Sometimes file is corrupted by attempted write operation caused by someone/something else...
                    // Just ignore this file because it is highly unlikely that this error will go away.
                    return fileBase;
                }
            }

            return fileBase;
        }


        /// <summary>
        /// Reads all the data form the given XML elements (one XML document) and adds them to a new dictionary.
        /// </summary>
        /// <param name="elements">A group of XML elements.</param>
        /// <param name="file">XML file that was used to create the dictionary.</param>
        /// <returns>Dictionary holding the data of the given XML elements.</returns>
        Dictionary<string, FormattedText> ReadFormattedTextElement(IEnumerable<XElement> elements, string file)
        {
            var formattedTexts = new Dictionary<string, FormattedText>();

            foreach (var element in elements)
            {
                // FeatureName is read from the enclosing FormattedTexts group and applies to every
                // text inside it.
                XAttribute featureName = element.Attribute("FeatureName");
                
                foreach (var formattedTextElement in element.Descendants(FormattedTextNameSpace + "FormattedText"))
                {
                    // Read this info for every FormattedText
                    var identifier = formattedTextElement.Attribute("Identifier")?.Value;
                    var entityType = formattedTextElement.Attribute("EntityType")?.Value;
                    var text = formattedTextElement.Attribute("Text")?.Value;

                    // A text lacking any of the three attributes is skipped. That also guarantees
                    // the Identifier attribute used for the line info below is not null.
                    if (identifier != null && entityType != null && text != null)
                    {
                        IXmlLineInfo lineInfo = formattedTextElement.Attribute("Identifier");
                        FormattedText formattedText = new FormattedText(identifier, entityType, text)
                        {
                            DefinitionFile = new FileData(file, lineInfo.LineNumber, lineInfo.LinePosition)
                        };
                        if (featureName != null)
                        {
                            formattedText.FeatureName = featureName.Value;
                        }

                        // Two texts that produce the same Name within one file make Add throw.
                        formattedTexts.Add(formattedText.Name, formattedText);
                    }
                }
            }

            return formattedTexts;
        }

        /// <summary>
        /// Reads all the data form the given XML elements (one XML document) and adds them to a new dictionary.
        /// </summary>
        /// <param name="elements">A group of XML elements.</param>
        /// <param name="file">XML file that was used to create the dictionary.</param>
        /// <returns>Dictionary holding the data of the given XML elements.</returns>
        Dictionary<string, Feature> ReadFeatureElement(IEnumerable<XElement> elements, string file)
        {
            var features = new Dictionary<string, Feature>();

            foreach (var element in elements)
            {
                // Read this info for every Feature

                string name = element.Attribute("Name")?.Value;

                // A Feature without Name is skipped. That guards the line-info cast from a null
                // attribute.
                if (name != null)
                {
                    IXmlLineInfo lineInfo = element.Attribute("Name");
                    Feature feature = new Feature(name);

                    string parentFeature = element.Attribute("ParentFeature")?.Value;
                    if (parentFeature != null)
                    {
                        feature.ParentFeatureName = parentFeature;
                    }
                    feature.DefinitionFile = new FileData(file, lineInfo.LineNumber, lineInfo.LinePosition);

                    // A feature name repeated within one file throws on Add.
                    features.Add(feature.Name, feature);
                }
            }

            return features;
        }

        /// <summary>
        /// Reads all the data form the given XML elements (one XML document) and adds them to a new dictionary.
        /// </summary>
        /// <param name="elements">A group of XML elements.</param>
        /// <param name="attributeName">Name of the attribute (type of the element) from which the match dictionary key is extracted from.</param>
        /// <param name="file">XML file that was used to create the dictionary.</param>
        /// <returns>Dictionary holding the data of the given XML elements.</returns>
        Dictionary<string, Entity> ReadEntityElement(IEnumerable<XElement> elements, string attributeName, string file)
        {
            var entities = new Dictionary<string, Entity>();

            foreach (var element in elements)
            {
                // Read this info for every Entity
                
                string name = element.Attribute(attributeName)?.Value;

                if (name != null)
                {
                    // Extension elements may have no Name attribute. In that case the position
                    // falls back to the element's own start tag.
                    IXmlLineInfo lineInfo = (IXmlLineInfo)element.Attribute("Name") ?? element;
                    Entity entity = new Entity(name);
                    
                    XAttribute basedOn = element.Attribute("BasedOn");
                    if (basedOn != null)
                    {
                        entity.BasedOn = basedOn.Value;
                    }
                    string featureName = element.Attribute("FeatureName")?.Value;
                    FileData fileData = new FileData(file, lineInfo.LineNumber, lineInfo.LinePosition);
                    entity.DefinitionFiles.Add(fileData);
                    // Only real definitions, read by Name, set EntityFile. Extensions leave it
                    // null, and UpdateEntities keeps an existing EntityFile when an extension is
                    // merged in.
                    if (attributeName == "Name")
                    {
                        entity.EntityFile = fileData;
                    }
                    string target = null;
                    // For an extension, the extension's own Name is passed down as the
                    // extensionName of each property it adds.
                    if (attributeName == "Target")
                    {
                        target = element.Attribute("Name")?.Value;
                    }
                    if (element.HasElements)
                    {
                        GetElementData(element.Elements(), file, target, featureName).ForEach(
                            p => { entity.Properties.Add(p); });
                    }

                    // A repeated Name (or Target) within one file throws on Add.
                    entities.Add(entity.Name, entity);
                }
            }

            return entities;
        }

        /// <summary>
        /// Reads all the data form the given XML elements (one XML document) and adds them to a new dictionary.
        /// </summary>
        /// <param name="elements">A group of XML elements.</param>
        /// <param name="file">XML file that was used to create the dictionary.</param>
        /// <returns>Dictionary holding the data of the given XML elements.</returns>
        Dictionary<string, Enumeration> ReadEnumerationElement(IEnumerable<XElement> elements, string file)
        {
            var enumerations = new Dictionary<string, Enumeration>();

            foreach (var element in elements)
            {
                // Read this info for every Enumeration

                string name = element.Attribute("Name")?.Value;

                if (name != null)
                {
                    IXmlLineInfo lineInfo = element.Attribute("Name");
                    Enumeration enumeration = new Enumeration(name);
                    XAttribute featureName = element.Attribute("FeatureName");
                    if (featureName != null)
                    {
                        enumeration.FeatureName = featureName.Value;
                    }
                    enumeration.DefinitionFile = new FileData(file, lineInfo.LineNumber, lineInfo.LinePosition);

                    enumerations.Add(enumeration.Name, enumeration);
                }
            }

            return enumerations;
        }

        /// <summary>
        /// Reads all the data form the given XML elements (one XML document) and adds them to a new dictionary.
        /// </summary>
        /// <param name="elements">A group of XML elements.</param>
        /// <param name="file">XML file that was used to create the dictionary.</param>
        /// <returns>Dictionary holding the data of the given XML elements.</returns>
        Dictionary<string, View> ReadViewElement(IEnumerable<XElement> elements, string file, ViewType viewType)
        {
            var views = new Dictionary<string, View>();

            foreach (var element in elements)
            {
                // Read this info for every View

                IXmlLineInfo lineInfo = element;
                // The view is named after the file and not after any attribute, so the dictionary
                // key is the file name.
                View view = new View(FileData.GetName(file))
                {
                    FeatureName = element.Attribute("FeatureName")?.Value,
                    ParentView = element.Attribute("ParentViewName")?.Value,
                    EntityName = element.Attribute("EntityType")?.Value,
                    ViewType = viewType,
                    DefinitionFile = new FileData(file, lineInfo.LineNumber, lineInfo.LinePosition)
                };

                // Unlike the other readers, this one requires no attribute. Every matched element
                // is added, with null for any missing attribute.
                views.Add(view.Name, view);
            }

            return views;
        }

        /// <summary>
        /// Reads the data from the given XML elements (one XML document) and adds it to the given view dictionary.
        /// </summary>
        /// <param name="views">The dictionary to which the new data will be added to.</param>
        /// <param name="elements">A group of XML elements.</param>
        /// <param name="file">XML file that was used to create the dictionary.</param>
        /// <returns>A dictionary with the new data added.</returns>
        Dictionary<string, View> AddViews(Dictionary<string, View> views, IEnumerable<XElement> elements, string file, ViewType type)
        {
            var newViews = ReadViewElement(elements, file, type);

            foreach (var view in newViews)
            {
                views.Add(view.Key, view.Value);
            }

            return views;
        }

        /// <summary>
        /// Updates and adds to the given dictionary of entities with the data in the given File base object.
        /// </summary>
        /// <param name="entities">Dictionary to which the data is added to.</param>
        /// <param name="extension">FileBase object which holds the new data.</param>
        /// <returns>Dictionary of entities with the new data added to it.</returns>
        Dictionary<string, Entity> UpdateEntities(Dictionary<string, Entity> entities, FileBase extension, bool updateEntityProperties = true)
        {
            foreach (var extensionEntity in extension.CompletionData.Entities)
            {
                if (entities.ContainsKey(extensionEntity.Key))
                {
                    // A merged entity records the FileBase's DefinitionFile, not the position of
                    // the extension element. Its properties are appended, and entries are never
                    // removed.
                    entities[extensionEntity.Key].DefinitionFiles.Add(extension.DefinitionFile);

                    entities[extensionEntity.Key].Properties.AddRange(extensionEntity.Value.Properties);
                }
                else
                {
                    entities.Add(extensionEntity.Key, extensionEntity.Value);
                }

                // EntityFile and BasedOn are overwritten only by non-null values. An extension
                // merged after the definition therefore does not clear them.
                if (extensionEntity.Value.EntityFile != null)
                {
                    entities[extensionEntity.Key].EntityFile = extensionEntity.Value.EntityFile;
                }

                if (extensionEntity.Value.BasedOn != null)
                {
                    entities[extensionEntity.Key].BasedOn = extensionEntity.Value.BasedOn;
                }
            }

            if (updateEntityProperties)
            {
                entities = UpdateEntityProperties(entities);
            }

            return entities;
        }

        /// <summary>
        /// Adds the sub entity property type for the properties of entity type and sets those properties as entities
        /// if the type matches with an entity in the completion data.
        /// </summary>
        /// <param name="entities">Dictionary containing the entities.</param>
        /// <returns>A dictionary of entities that has updated entity type properties.</returns>
        Dictionary<string, Entity> UpdateEntityProperties(Dictionary<string, Entity> entities)
        {
            // Käy läpi kaikki entityt
            foreach (Entity entity in entities.Values)
            {
                // Käy läpi kaikki entityjen propertyt
                foreach (Property property in entity.Properties)
                {
                    // A property is marked as a SubEntity when its Type names one of the collected
                    // entities, as judged by Property.IsEntityProperty.
                    if (Property.IsEntityProperty(entities.Values, property.Type))
                    {
                        property.IsEntity = true;
                        property.PropertyType = PropertyType.SubEntity;
                    }
                }
            }
            return entities;
        }

        /// <summary>
        /// Updates and adds to the given dictionary of enumerations with the data in the given File base object.
        /// </summary>
        /// <param name="enumerations">Dictionary to which the data is added to.</param>
        /// <param name="extension">FileBase object which holds the new data.</param>
        /// <returns>Dictionary of enumerations with the new data added to it.</returns>
        Dictionary<string, Enumeration> UpdateEnumerations(Dictionary<string, Enumeration> enumerations, FileBase extension)
        {
            foreach (var extensionEnumeration in extension.CompletionData.Enumerations)
            {
                if (enumerations.ContainsKey(extensionEnumeration.Key))
                {
                    // For an existing key the later file replaces the DefinitionFile, so the last
                    // file processed wins. The stored Enumeration object itself is kept.
                    enumerations[extensionEnumeration.Key].DefinitionFile = extension.DefinitionFile;
                }
                else
                {
                    enumerations.Add(extensionEnumeration.Key, extensionEnumeration.Value);
                }

                // FeatureName is taken from the newer entry only when it is set. A missing
                // FeatureName never clears an earlier one.
                if (extensionEnumeration.Value.FeatureName != null)
                {
                    enumerations[extensionEnumeration.Key].FeatureName = extensionEnumeration.Value.FeatureName;
                }
            }

            return enumerations;
        }

        /// <summary>
        /// Updates and adds to the given dictionary of formatted texts with the data in the given File base object.
        /// </summary>
        /// <param name="formattedTexts">Dictionary to which the data is added to.</param>
        /// <param name="extension">FileBase object which holds the new data.</param>
        /// <returns>Dictionary of formatted texts with the new data added to it.</returns>
        Dictionary<string, FormattedText> UpdateFormattedTexts(Dictionary<string, FormattedText> formattedTexts, FileBase extension)
        {
            foreach (var extensionFormattedText in extension.CompletionData.FormattedTexts)
            {
                if (formattedTexts.ContainsKey(extensionFormattedText.Key))
                {
                    // Same rule as for enumerations: the last file processed wins the
                    // DefinitionFile, and FeatureName changes only when the newer value is
                    // non-null.
                    formattedTexts[extensionFormattedText.Key].DefinitionFile = extension.DefinitionFile;
                }
                else
                {
                    formattedTexts.Add(extensionFormattedText.Key, extensionFormattedText.Value);
                }

                if (extensionFormattedText.Value.FeatureName != null)
                {
                    formattedTexts[extensionFormattedText.Key].FeatureName = extensionFormattedText.Value.FeatureName;
                }
            }

            return formattedTexts;
        }

        /// <summary>
        /// Updates and adds to the given dictionary of features with the data in the given File base object.
        /// </summary>
        /// <param name="features">Dictionary to which the data is added to.</param>
        /// <param name="extension">FileBase object which holds the new data.</param>
        /// <returns>Dictionary of features with the new data added to it.</returns>
        Dictionary<string, Feature> UpdateFeatures(Dictionary<string, Feature> features, FileBase extension)
        {
            foreach (var extensionFeature in extension.CompletionData.Features)
            {
                if (features.ContainsKey(extensionFeature.Key))
                {
                    // Only DefinitionFile is updated on a repeat. ParentFeatureName stays as first
                    // read.
                    features[extensionFeature.Key].DefinitionFile = extension.DefinitionFile;
                }
                else
                {
                    features.Add(extensionFeature.Key, extensionFeature.Value);
                }
            }

            return features;
        }

        /// <summary>
        /// Updates and adds to the given dictionary of views with the data in the given File base object.
        /// </summary>
        /// <param name="views">Dictionary to which the data is added to.</param>
        /// <param name="extension">FileBase object which holds the new data.</param>
        /// <returns>Dictionary of views with the new data added to it.</returns>
        Dictionary<string, View> UpdateViews(Dictionary<string, View> views, FileBase extension)
        {
            foreach (var extensionView in extension.CompletionData.Views)
            {
                if (views.ContainsKey(extensionView.Key))
                {
                    // Same last-file-wins rule for DefinitionFile. FeatureName is replaced only by
                    // a non-null value.
                    views[extensionView.Key].DefinitionFile = extension.DefinitionFile;
                }
                else
                {
                    views.Add(extensionView.Key, extensionView.Value);
                }

                if (extensionView.Value.FeatureName != null)
                {
                    views[extensionView.Key].FeatureName = extensionView.Value.FeatureName;
                }
            }

            return views;
        }

        /// <summary>
        /// Adds the right parent feature objects to the given dictionary.
        /// </summary>
        /// <param name="features">Dictionary where to add the parent features to.</param>
        /// <returns>Dictionary where all the parent features are added.</returns>
        Dictionary<string, Feature> AddParentFeatures(Dictionary<string, Feature> features)
        {
            foreach (var feature in features)
            {
                if (feature.Value.ParentFeatureName != null)
                {
                    if (features.ContainsKey(feature.Value.ParentFeatureName))
                    {
                        feature.Value.ParentFeature = features[feature.Value.ParentFeatureName];
                    }
                }
            }

            return features;
        }

        /// <summary>
        /// Adds the properties of based on entities to the based on entities.
        /// </summary>
        /// <param name="entities">Dictionary of entities</param>
        /// <returns>Dictionary of entities where the based on entites has the properties of the entities they are based on.</returns>
        Dictionary<string, Entity> AddBasedOnProperties(Dictionary<string, Entity> entities)
        {
            // Entities are updated in place while the dictionary is iterated. Only the property
            // lists change, not the keys, so the enumeration stays valid.
            foreach (var entity in entities)
            {
                if (entity.Value.BasedOn != null)
                {
                    // A BasedOn name that matches no collected entity contributes nothing.
                    if (entities.ContainsKey(entity.Value.BasedOn))
                    {
                        // Except leaves out what the entity already holds and what the chain repeats, as a
                        // based on entity enumerated earlier already holds its own based on properties.
                        entity.Value.Properties.AddRange(GetBasedOnProperties(entities[entity.Value.BasedOn], entities).Except(entity.Value.Properties).ToList());
                    }
                }
            }

            return entities;
        }

        /// <summary>
        /// Gets the properties of the given entity and recursively all the entities from which the given entity is based on.
        /// </summary>
        /// <param name="entity">Entity from which the properties are tried to add to.</param>
        /// <param name="entities">Dictionary of entities.</param>
        /// <param name="visited">Entities whose based on entity has already been followed, so a BasedOn cycle ends.</param>
        /// <returns>A list of properties form the given entity and its based on hierarchy.</returns>
        List<Property> GetBasedOnProperties(Entity entity, Dictionary<string, Entity> entities, HashSet<Entity> visited = null)
        {
            List<Property> properties = new List<Property>();
            properties.AddRange(entity.Properties);
            visited = visited ?? new HashSet<Entity>();
            if (entity.BasedOn != null && visited.Add(entity))
            {
                if (entities.ContainsKey(entity.BasedOn))
                {
                    properties.AddRange(GetBasedOnProperties(entities[entity.BasedOn], entities, visited));
                }
            }

            return properties;
        }

        /// <summary>
        /// Helper method to read the given XML elements and creating a list of property objects from their data.
        /// </summary>
        /// <param name="elements">XML elements that are used to create a list of property objects.</param>
        /// <param name="file">File in which the data for the elements is located in.</param>
        /// <param name="extensionName">If the elements are from an extension file, what is the data is extended from.
        /// Null if not from a file.</param>
        /// <param name="feature">Name of the feature in which the element is defined in.</param>
        /// <returns>A list of Property objects made from the given XML elements.</returns>
        List<Property> GetElementData(IEnumerable<XElement> elements, string file, string extensionName, string feature)
        {
            var properties = new List<Property>();

            foreach (XElement element in elements)
            {
                var elementName = element.Name.LocalName;
                
                // Only these container elements are read. They are compared by local name, so
                // their namespace is not checked. Their direct children become properties, and
                // other children of the entity are ignored.
                if (elementName == "Properties" || elementName == "Validators" || elementName == "OrderOptions" ||
                    elementName == "Filters" || elementName == "ActionValidators")
                {
                    // Read this info for every Property in Entity -> Properties -> Property

                    // Käy läpi entityn eri propertyt
                    foreach (XElement child in element.Elements())
                    {
                        IXmlLineInfo lineInfo = child.Attribute("Name");

                        var name = child.Name.LocalName;
                        var propertyName = child.Attribute("Name")?.Value;
                        var propertyType = child.Attribute("Type")?.Value;

                        // The child must have a Name attribute with a non-empty value. Type is
                        // optional and may be null. Because Name is required, the line-info cast
                        // from that attribute is never null when it is used.
                        if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(propertyName))
                        {
                            properties.Add(new Property(name, propertyName, propertyType, 
                                new FileData(file, lineInfo.LineNumber, lineInfo.LinePosition), 
                                GetMatchingPropertyTypeEnum(elementName), extensionName, feature));
                        }
                    }
                }
            }

            return properties;
        }

        /// <summary>
        /// Gets a match for a propertyType enum by the string type.
        /// </summary>
        /// <param name="str">String corresponding to a PropertyType enum value.</param>
        /// <returns>Match PropertyType enum to the string.</returns>
        PropertyType GetMatchingPropertyTypeEnum(string str)
        {
            switch (str)
            {
                case "Properties":
                    return PropertyType.Property;
                case "Validators":
                    return PropertyType.Validator;
                case "OrderOptions":
                    return PropertyType.OrderOption;
                case "Filters":
                    return PropertyType.Filter;
                case "ActionValidators":
                    return PropertyType.ActionValidator;
                // Unknown names map to Property. GetElementData only passes the five names listed
                // above.
                default:
                    return PropertyType.Property;
            }
        }
    }
}
