/*
 * Turns one fact element of the imported XML into a database fact for a person or for a union, and
 * fills it from the element's children. Process walks those children in document order. It hands
 * descriptions, dates, places, citations, notes and media objects to their handlers, then saves
 * the fact once at the end. The union constructor skips facts it has already seen by hashing them
 * into the provider's _unionFactUsed set, and records separation, annulment or divorce in
 * _unionStatus. Date parsing reports failures through an event; its handler stores the error in a
 * field that GetDate reads right after parsing.
 */
using System;
using System.Xml;
using System.Linq;
using TaldaTor.Shared.Interfaces;
using MyFamily.Shared.Interfaces;
using TaldaTor.Shared;
using FTM.Data.DB;
using FTM.Data.NextDB;

namespace FTM.Import
{
    internal class XMLParseFact
    {
        #region Private Members
        private XMLImportProvider _importProvider;
        private XmlNode _node;
        private IDbPerson _person;
        private IDbRelationship _relationship = null;
        private IDbFact _fact;
        private bool _isPreferred;
        private bool _isPrivate;
        #endregion

        #region Public Properties
        /// <summary>
        /// Null when the union constructor exits early or when CreateFact returns null.
        /// </summary>
        public IDbFact Fact
        {
            get { return _fact; }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Person constructor. The fact is created with an empty value and then filled by Process.
        /// The private flag is applied for every import source but one, and a preferred birth or
        /// death also becomes the person's preferred fact.
        /// </summary>
        public XMLParseFact(XMLImportProvider importProvider, IDbPerson person, XmlNode node, FactTypeID fid, bool isPreferred, bool isPrivate)
        {
            _importProvider = importProvider;
            _person = person;
            _node = node;
            _isPreferred = isPreferred;
            _isPrivate = isPrivate;

            _fact = _importProvider.DbWrapper.CreateFact(person, fid, string.Empty, isPreferred);  // Keep type even ImportAction is skip
            if (_fact != null)
            {
                this.Process();
                if (_isPrivate && importProvider.ImportSource != ImportSource.PAF)
                {
                    _fact.Private = true;
                    ((IDbDataObject)_fact).Save();
                }
                if (isPreferred)
                {
                    if (_fact.FactTypeId == (int)FactTypeID.Birth ||
                        _fact.FactTypeId == (int)FactTypeID.Death)
                    {
                        person.SetFactPreferred(_fact);
                    }
                }
            }
        }
        /// <summary>
        /// Union constructor. nPID and nRID identify the two partners and produce the union xref.
        /// Nothing is created when this fact was already handled for the union, or when the node
        /// has no inner XML.
        /// </summary>
        public XMLParseFact(XMLImportProvider importProvider, IDbPerson person, int nPID, int nRID, XmlNode node, FactTypeID fid, bool isPreferred, bool isPrivate)
        {
            _importProvider = importProvider;
            _node = node;
            _isPreferred = isPreferred;
            _isPrivate = isPrivate;
            string unionXref = _importProvider.GenerateUnionXref(nPID, nRID);
            
            // The hash input joins the union xref, the fact type's name and the inner XML. For
            // example, xref X with a Marriage fact and inner XML "<dd>1900</dd>" hashes
            // "XMarriage<dd>1900</dd>".
            string hash = SharedFTMSecure.HashUtil.GetHash(string.Format("{0}{1}{2}", unionXref, fid, node.InnerXml)/*Calculate without node.Name*/, SharedFTMSecure.HashUtil.HashType.MD5, SharedFTMSecure.HashStandard.Netstandard20);
            if (_importProvider._unionFactUsed.Contains(hash))
            {
                return;
            }
            // The hash is recorded before the union lookup, so a fact that stops below is still
            // treated as handled on any repeat.
            _importProvider._unionFactUsed.Add(hash);
            // With create set, an unknown xref yields a new union with no partners. It is
            // registered in _mrgXRefs, so XMLParseChild.Process can find it by the same xref.
            IDbRelationship relationship = this.GetRelationship(unionXref, true);
            if (relationship == null)
            {
                //failure so just exit out as expected
                return;
            }
            // This check comes after the lookup, so an empty fact element still leaves a newly
            // created union behind.
            if (string.IsNullOrEmpty(node.InnerXml))
            {
                //there is nothing to process, so save some time
                return;
            }
            _relationship = relationship;
            _person = person;
            _fact = _importProvider.DbWrapper.CreateFact(relationship, fid, string.Empty, isPreferred);  // Keep type even ImportAction is skip
            if (_fact != null)
            {
                this.Process();
                if (_isPrivate)
                {
                    _fact.Private = true;
                    ((IDbDataObject)_fact).Save();
                }
                // Only a preferred marriage becomes the person's preferred fact; every other union
                // fact may set the status below.
                if (isPreferred && _fact.FactTypeId == (int)FactTypeID.Marriage)
                {
                    person.SetFactPreferred(_fact);
                }
                else
                {
                    // Whichever of separation, annulment or divorce is recorded first for a union
                    // is kept; later ones leave _unionStatus unchanged.
                    if (_fact.FactTypeId == (int)FactTypeID.Separation &&
                        !_importProvider._unionStatus.ContainsKey(unionXref))
                    {
                        _importProvider._unionStatus.Add(unionXref, RelationshipStatus.Separated);
                    }
                    else if (_fact.FactTypeId == (int)FactTypeID.Annulment &&
                       !_importProvider._unionStatus.ContainsKey(unionXref))
                    {
                        _importProvider._unionStatus.Add(unionXref, RelationshipStatus.Annulled);
                    }
                    else if (_fact.FactTypeId == (int)FactTypeID.Divorce &&
                       !_importProvider._unionStatus.ContainsKey(unionXref))
                    {
                        _importProvider._unionStatus.Add(unionXref, RelationshipStatus.Divorced);
                    }
                }
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Returns the union registered under xref, or null when the xref is unknown and create is
        /// false.
        /// </summary>
        private IDbRelationship GetRelationship(string xref, bool create)
        {
            IDbRelationship result = null;
            RelationshipID relID;
            if (_importProvider.GetDbRelationshipId(xref, out relID))
            {
                result = _importProvider.FtmDatabase.DbRelationshipManager.Get((int)relID);
            }
            else if (create)
            {
                result = _importProvider.FtmDatabase.DbRelationshipManager.CreateRelationship(null, null);
                _importProvider._mrgXRefs.Add(xref, (RelationshipID)result.ID);
            }
            return result;
        }

        /// <summary>
        /// Child elements with other names are ignored. A repeated dd element is parsed again, so
        /// the last date wins.
        /// </summary>
        private void Process()
        {
            for (XmlNode childNode = _node.FirstChild; childNode != null; childNode = childNode.NextSibling)
            {
                if (childNode.Name == "av")
                {
                    this.GetDescription(childNode);
                }
                else if (childNode.Name == "dd")
                {
                    this.GetDate(childNode);
                }
                else if (childNode.Name == "wp")
                {
                    this.GetPlace(childNode);
                }
                else if (childNode.Name == "citation")
                {
                    XMLParseSource.ProcessSourceCitation(_importProvider, _fact, childNode);
                }
                else if (childNode.Name == "note")
                {
                    XMLParseNote note = new XMLParseNote(_importProvider, _fact, childNode);
                } 
                else if (childNode.Name == "object")
                {
                    XMLParseObject associatedmediaitem = new XMLParseObject(_importProvider, _fact, childNode);
                }

            }
            _importProvider.DbWrapper.Save(_fact);
        }

        /// <summary>
        /// Empty text is ignored. A marriage description goes into a note of category NoteType.Name
        /// rather than the fact text. Repeated descriptions therefore add notes for a marriage but
        /// overwrite the text for other facts.
        /// </summary>
        private void GetDescription(XmlNode node)
        {
            if (String.IsNullOrEmpty(node.InnerText)) return;
            if (_fact.FactTypeId == (int)FactTypeID.Marriage)
            {
                IDbNote note = _importProvider.FtmDatabase.DbNoteManager.CreateNote(_fact);
                note.Category = NoteType.Name.ToString();
                note.Text = node.InnerText;
                _importProvider.FtmDatabase.DbNoteManager.SaveObject(note);
            }
            else
            {
                _fact.Text = node.InnerText;
            }
        }
        private void GetDate(XmlNode node)
        {
            // Source-specific markers are removed before parsing. For example, "abt 1900 (old)"
            // from one source becomes "abt 1900 " (the suffix match ignores case). "Literal:abt
            // 1900" from another source becomes "abt 1900", because Substring(8) drops exactly the
            // eight characters of "Literal:".
            string s = node.InnerText.Trim();

            uint? from, to;
            // MFW-376 and MFW-374 remove (old) off TMG facts
            if (_importProvider.ImportSource == ImportSource.TMG)
            {
                string oldstring = "(old)";
                if (s.ToLower().EndsWith(oldstring))
                {
                    s = s.Substring(0, s.Length - oldstring.Length);
                }
            }
            else if (_importProvider.ImportSource == ImportSource.Legacy)
            {
                if (s.IndexOf("Literal:") == 0) s = s.Substring(8);
            }



            // Reset here because the field still holds any error from the previous date parsed by
            // this instance.
            dateError = null;
            DateAuthority auth = new DateAuthority();
            auth.ParseFailure += new EventHandler<DateParseEventArgs>(dateAuth_ParseFailure);
            auth.ParseDate(
                 s, out from, out to);
            // Only errors above warning level reject the date. The raw text is kept as the fact
            // date, the problem is logged, and a high-priority task is created for the person, or
            // for the union when _person is null.
            if (dateError != null && dateError.Severity != DateParseError.SeverityLevel.Warning)
            {
                _fact.Date = s;// MFW-7387 so we don't lose the original text
                // Display the exception error
                TaskPriority pri = TaskPriority.High;
                string desc = string.Format(ImportStrings.ErrorInvalidDate, _fact.FactType.Name, s);
                // Log to file
                _importProvider.WriteLogError(desc);
                // Create Task
                if (_person != null)
                    _importProvider.DbWrapper.CreateTask(_person, desc, pri);
                else
                    _importProvider.DbWrapper.CreateTask(_relationship, desc, pri);
                
            }
            else if (dateError == null ||
                        dateError.Severity == DateParseError.SeverityLevel.Warning)
                _fact.Date = Date.CreateInstance(from, to).EncodeDate();

        }

        /// <summary>
        /// Last parse error raised by the DateAuthority in GetDate; null means the parse reported
        /// none.
        /// </summary>
        DateParseError dateError;
        /// <summary>
        /// If the parser raises several errors, only the latest is kept.
        /// </summary>
        void dateAuth_ParseFailure(object sender, DateParseEventArgs e)
        {
            dateError = e.Error;
        }

        /// <summary>
        /// Passes the raw place text and the fact to the database wrapper's CreateOrGetPlace.
        /// </summary>
        private void GetPlace(XmlNode node)
        {
            _importProvider.DbWrapper.CreateOrGetPlace(_fact, node.InnerText, null, true);
        }
        #endregion

    }
}
