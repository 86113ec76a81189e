/*
 * Collects the line children of a note element into text, one line per element. The four-argument
 * constructor also creates a note on the given database object, gives it the Source category and
 * saves it. The node-only constructor only builds NoteText for the caller. Null input, or a node
 * not named note in the first constructor, leaves both Note and NoteText null.
 */
using System.Diagnostics;
using System.Text;
using System.Xml;

using FTM.Data;
using FTM.Data.DB;
using TaldaTor.Shared.Interfaces;
using MyFamily.Shared.Interfaces;

namespace FTM.Import
{
	internal class XMLParseNote
	{
		XMLImportProvider _importProvider = null;
		IDbDataObject _dbObject = null;
		XmlNode _node = null;
		IDbNote _note = null;

		StringBuilder _noteText = null;

		public IDbNote Note { get { return _note; } }

		public string NoteText { get { return _noteText == null ? null : _noteText.ToString(); } }

		public XMLParseNote(XMLImportProvider importProvider, IDbDataObject dbObject, XmlNode node)
		{
			if(node == null || dbObject == null || node.Name != "note") return;

			_importProvider = importProvider;
			_node = node;
			_dbObject = dbObject;
			_note = _importProvider.FtmDatabase.DbNoteManager.CreateNote(_dbObject);

			Process();
		}

		public XMLParseNote(XmlNode node)
		{
			if(node == null) return;

			_node = node;

			Process();
		}

		void Process()
		{
			XmlNode node = _node.FirstChild;
			_noteText = new StringBuilder();

			while(node != null)
			{
				if(node.Name == "line")
				{
					// AppendLine adds a line break after every line, including the last.
					_noteText.AppendLine(node.InnerText);
				}

				node = node.NextSibling;
			}

			if(_note != null)
			{
				_note.Category = NoteType.Source.ToString();
				_note.Text = _noteText.ToString();
				_importProvider.FtmDatabase.DbNoteManager.SaveObject(_note);
			}
		}
	}
}
