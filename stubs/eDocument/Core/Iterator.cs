// Stand-in for the eDocument forms engine (eDocument.Viewer): walking a form's pages, skipping
// those whose conditions do not hold; and reading a stored definition into a form document.
using System;
using System.Linq;
using eDocument.Core.Model;
using eDocument.DOM;

namespace eDocument.Core
{
    /// <summary>A position among the pages of a form; a fresh one stands before the first page.</summary>
    [Serializable]
    public class eDocumentIterator
    {
        private int _index = -1;

        public eDocumentIterator(Document document)
        {
            if (document == null) throw new ArgumentNullException("document");
            Document = document;
        }

        public Document Document { get; private set; }

        public Section CurrentSection
        {
            get { return _index >= 0 && _index < Document.Sections.Count ? Document.Sections[_index] : null; }
        }

        public object SectionLocation
        {
            get { return CurrentSection != null ? CurrentSection.SectionLocation : null; }
        }

        public bool MoveNext(ICoreModel model)
        {
            var next = Next(model);
            if (next < 0) return false;
            _index = next;
            return true;
        }

        public bool MovePrevious(ICoreModel model)
        {
            var previous = Previous(model);
            if (previous < 0) return false;
            _index = previous;
            return true;
        }

        /// <summary>Goes to the page at the location (a page id); false when the form has no such page.</summary>
        public bool MoveTo(object location)
        {
            var index = Document.Sections.FindIndex(s => Equals(Convert.ToString(s.SectionLocation), Convert.ToString(location)));
            if (index < 0) return false;
            _index = index;
            return true;
        }

        public bool CanMoveNext(ICoreModel model)
        {
            return Next(model) >= 0;
        }

        public bool CanMovePrevious(ICoreModel model)
        {
            return Previous(model) >= 0;
        }

        /// <summary>The number of pages the form has with the model's values.</summary>
        public int GetTotalNumberOfSteps(ICoreModel model)
        {
            return Document.Sections.Count(s => s.EvaluateVisible(model));
        }

        private int Next(ICoreModel model)
        {
            for (var i = _index + 1; i < Document.Sections.Count; i++)
                if (Document.Sections[i].EvaluateVisible(model)) return i;
            return -1;
        }

        private int Previous(ICoreModel model)
        {
            for (var i = Math.Min(_index, Document.Sections.Count) - 1; i >= 0; i--)
                if (Document.Sections[i].EvaluateVisible(model)) return i;
            return -1;
        }
    }

    public static class BinaryDeserializer
    {
        /// <summary>The form document of a template version's stored definition.</summary>
        public static Document Deserialize(byte[] binary)
        {
            return DefinitionReader.Read(binary);
        }
    }
}

namespace eDocument.Core.Resources
{
    using System.Resources;

    /// <summary>The texts of the built-in validation messages (Norwegian, neutral culture).</summary>
    public static class ValidationMessages
    {
        private static ResourceManager _resourceManager;

        public static ResourceManager ResourceManager
        {
            get { return _resourceManager ?? (_resourceManager = new ResourceManager("eDocument.Core.Resources.ValidationMessages", typeof(ValidationMessages).Assembly)); }
        }
    }
}
