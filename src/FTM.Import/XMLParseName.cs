/*
 * Builds one name fact for a person from an XML name element. The constructor creates the fact
 * through the provider's DbWrapper, and Process walks the element's children. Children named
 * object and citation attach media and source citations to the fact. A name comes from np (given,
 * surname and nx parts) or av (plain text); when both appear, the later sibling wins, and its
 * parsed form replaces the fact's initial text before saving. A title found in an ni part is
 * exposed through Title so the caller can store it as its own fact.
 */
using System;
using System.Xml;
using FTM.Data.DB;
using TaldaTor.Shared;
using MyFamily.Shared;
using TaldaTor.Shared.Interfaces;
using FTM.Shared;

namespace FTM.Import
{
	internal class XMLParseName
	{
		private XMLImportProvider _importProvider = null;
		private XmlNode _node = null;
		private IDbPerson _person = null;
		private bool _isPreferred = false;
		private FactTypeID _factTypeId = FactTypeID.Unknown;
		private IDbFact _fact = null;
		private string _title = null;

		public IDbFact NameFact {get {return _fact;}}

		public string Title {get {return _title;}}

		public XMLParseName(XMLImportProvider importProvider, IDbPerson person, XmlNode node, FactTypeID fid, bool isPreferred)
		{
			_importProvider = importProvider;
			_person = person;
			_node = node;
			_factTypeId = fid;
			_isPreferred = isPreferred;

			// The fact starts with the text "//" and keeps it unless Process finds a name that
			// NameAuthority parses.
			_fact = _importProvider.DbWrapper.CreateFact(_person, fid, "//", _isPreferred);
			if(_fact != null)
			{
				Process();
			}

			if(_isPreferred) 
			{
				_person.SetFactPreferred(_fact);
			}
		}

		private void Process()
		{
			XmlNode node = _node.FirstChild;
			string nameText = string.Empty;

			while(node != null)
			{
				switch(node.Name)
				{
					case "object":
						new XMLParseObject(_importProvider, _fact, node);
						break;

					case "np":
						nameText = GetNameFromObject(node);
						break;

					case "av":
						nameText = node.InnerText.Trim();
						break;

					case "citation":
						XMLParseSource.ProcessSourceCitation(_importProvider, _fact, node);
						break;
				}

				node = node.NextSibling;
			}

			if(!string.IsNullOrEmpty(nameText))
			{
				NameAuthority nameAuth =  new NameAuthority();
				nameAuth.ParseFailure += new EventHandler<NameParseEventArgs>(nameAuth_ParseFailure);

				string sourceText = null;

				IPersonName nm = nameAuth.ParseName(nameText);
				if(nm != null)
				{
					// Full-name facts store the parsed Text, while other name fact types, such as
					// AKA or nickname, store the ToString form.
					_fact.Text = sourceText = (_factTypeId == FactTypeID.PersonFullName ? nm.Text : nm.ToString());
					_importProvider.FtmDatabase.DbFactManager.SaveObject(_fact);
				}
			}
		}

		string GetNameFromObject(XmlNode name)
		{
			XmlNode node = name.FirstChild;
			string gn = null, sn = null, nx = null;

			while(node != null)
			{
				if(node.Name == "ng")
				{
					gn = node.InnerText;
				}
				else if(node.Name == "ns")
				{
					sn = node.InnerText;
				}
				else if(node.Name == "nx")
				{
					nx = node.InnerText;
				}
				else if(node.Name == "ni")
				{
					// ni sets Title on the instance rather than joining the returned name, which
					// is built only from the gn, sn and nx parts.
					_title = node.InnerText;
				}

				node = node.NextSibling;
			}

			return new PersonName(gn, sn, nx).ToString();
		}

		void nameAuth_ParseFailure(object sender, NameParseEventArgs e)
		{
		}
	}
}
