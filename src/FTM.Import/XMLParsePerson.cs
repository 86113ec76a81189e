/*
 * Imports one person from an XML fragment, wrapped in a data root so sibling elements load as one
 * document. Process finds or creates the database person for the source id, then walks the
 * top-level children. Notes and objects are handled at once, citations are held, and every other
 * element except wp is treated as a fact, routed by its a, rid and type attributes to union facts,
 * individual facts, names, gender or address. IsPreferredFact flags only the first fact of each
 * type per person or union. Missing name or sex facts are then created, and held citations attach
 * to the last name fact.
 */
using System;
using System.Data.OleDb;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using TaldaTor.Shared;
using TaldaTor.Shared.Interfaces;
using FTM.Shared;
using FTM.Data;
using FTM.Data.DB;
using MyFamily.Shared.Interfaces;
using Gender = TaldaTor.Shared.Interfaces.PersonGender;

namespace FTM.Import
{
	internal class XMLParsePerson
	{
		XMLImportProvider _importProvider = null;
		int _nPID = 0;
		IDbPerson _person = null;
		string _xml = null;
		/// <summary>
		/// Keys of the form "id|factType" that have already received a preferred flag during this
		/// Process call.
		/// </summary>
		List<string> _factsUsed = null;

		public XMLParsePerson(XMLImportProvider importProvider, int nPID, string xml)
		{
			_importProvider = importProvider;
			_nPID = nPID;
			_xml = "<data>" + xml + "</data>";
			Process();
		}

		/// <summary>
		/// Returns true only the first time a given id and fact type pair is seen, e.g. (12,
		/// PersonSex) gives true and then false, so only the first fact of a kind is flagged as
		/// preferred.
		/// </summary>
		bool IsPreferredFact(int rid, FactTypeID factType)
		{
			string item = String.Format("{0}|{1}", rid, factType);
			bool alreadyUsed = _factsUsed.Contains(item);

			// not applicable to be preferred...
			if(alreadyUsed) return false;

			// add it to the list...
			_factsUsed.Add(item);
			return true;
		}

		internal void Process()
		{
			_factsUsed = new List<string>(50);

			IndID indXref;
			// An existing person that already has a name fact reserves the full-name key, so a
			// name in this fragment is not flagged as preferred over it.
			if(_importProvider.GetDbPersonId(_nPID, out indXref))
			{
				_person = _importProvider.FtmDatabase.DbPersonManager.Get((int)indXref);
				if(_person.NameFactId > 0)
				{
					IsPreferredFact(_nPID, FactTypeID.PersonFullName);
				}
			}
			else
			{
				_person = _importProvider.FtmDatabase.DbPersonManager.CreatePerson(0, Guid.Empty);
				indXref = (IndID) _person.ID;

				// A new person is recorded in the provider's cross reference, so later lookups of
				// _nPID find this database person.
				_importProvider._indXRefs.Add(_nPID, indXref);
			}

			XmlDocument xdoc = new XmlDocument();

			try
			{
				xdoc.LoadXml(_xml);

				// The first FirstChild is the added data root; its children are the original
				// elements.
				XmlNode node = xdoc.FirstChild;
				node = node.FirstChild;

				List<XmlNode> cites = new List<XmlNode>(10);

				bool isLiving = false;
				IDbFact nameFact = null;

				while(node != null)
				{
					ImportFactType factType = null;
					XMLParseFact fact = null;

					if (node.Name == "note")
					{
						new XMLParseNote(_importProvider, _person, node);
					}
					else if (node.Name == "citation")
					{
						cites.Add(node);
					}
					else if (node.Name == "object")
					{
						new XMLParseObject(_importProvider, _person, node);
					}
					else if(node.Name != "wp")
					{
						// facts

						bool skip = false;
						string factTag = null;
						string type = null;
						int rid = 0;
						bool isPrivate = false;
						bool isRidSpecified = false;

						foreach(XmlAttribute attr in node.Attributes)
						{
							// Empty attribute values are ignored and leave the defaults. A
							// non-numeric rid makes Convert.ToInt32 throw, which the outer catch
							// rethrows, ending this person's processing.
							if(string.IsNullOrEmpty(attr.Value)) continue;

							switch(attr.Name)
							{
								case "a": factTag = attr.Value; break;
								case "rid": isRidSpecified = true;rid = Convert.ToInt32(attr.Value); break;
								case "type": type = attr.Value.Trim(); break;
								case "private":
									if(_importProvider.ImportSource == ImportSource.PAF)
									{
										// individuals from PAF can't be marked private (only events) 
										// so, don't check this to use as the initial value
										isPrivate = false;
									}
									else
									{
										try
										{
											// Only the value 1 marks a fact private; any other
											// number or an unparsable value leaves it public.
											isPrivate = Convert.ToInt32(attr.Value) == 1;
										}
										catch (Exception)
										{
											isPrivate = false;
										}
									}
									break;
							}
						}

						// can have an a tag, but still the rest is empty,
						// in which case we don't need to process it
						if(!string.IsNullOrEmpty(factTag) && rid == 0 && !node.HasChildNodes)
						{
							skip = true;
						}

						// some unions facts that don't have the rid stored
						// require that shared/common facts aren't shown/imported more than once
						if(!skip && rid > 0)
						{
							// get the unique xref for the union or child facts...
							string tag = _importProvider.GenerateUnionXref(_nPID, rid);
							string fhash = SharedFTMSecure.HashUtil.GetHash(tag + factTag + type + node.InnerText);
							if(_importProvider._unionFactsProcessed.Contains(fhash))
							{
								skip = true;
							}
							else
							{
								_importProvider._unionFactsProcessed.Add(fhash);
							}
						}

						if(!string.IsNullOrEmpty(factTag) && !skip)
						{
							if(factTag == "UID")
							{
								// this facts content probably won't translate directly
								// to a fact that we want... 
								node = node.NextSibling;
								continue;
							}

							// Tags are tried first as union fact types. Without a rid, such a type
							// is remapped to the custom individual type of the same name; with a
							// rid, it becomes a union fact.
							factType = _importProvider._factTypes.GetTaggedMrg(factTag);

							if(factType != null)
							{
								if(!isRidSpecified)
								{
									factType = _importProvider._factTypes.GetCustomInd(factType.Name);
								}
								else
								{
									fact = new XMLParseFact(_importProvider, _person, _nPID, rid, node, (FactTypeID)factType.FactTypeId, IsPreferredFact(rid, (FactTypeID)factType.FactTypeId), isPrivate);

									// remember the `primary` union
									if((FactTypeID)factType.FactTypeId == FactTypeID.Marriage && type == "Primary" 
										&& !_importProvider._unionPreferred.ContainsKey(_nPID))
										_importProvider._unionPreferred.Add(_nPID, rid);
								}
							}
							else
							{
								// check the custom/ind fact types...
								factType = _importProvider._factTypes.GetTaggedInd(factTag);
							}

							if(!skip && fact == null && factType != null)
							{
								if((FactTypeID)factType.FactTypeId == FactTypeID.PersonID && node.InnerText == _nPID.ToString())
								{
									// For some reason some files have both PersonID and IDNumber 
									// encoded as the the person's XRefID, while one of the two should
									// possibly be encoded as something different.
									// Just skip it since we probably don't need ID and this cuts down
									// on redundancy / clutter.
									skip = true;
								}
								else
								{
									fact = new XMLParseFact(_importProvider, _person, node, (FactTypeID)factType.FactTypeId, IsPreferredFact(_nPID, (FactTypeID)factType.FactTypeId), isPrivate);
								}
							}

							// Some unmatched tags are rewritten as a generic event with a fixed
							// type so the union and custom lookup below handles them; id and count
							// tags are dropped.
							if(!skip && fact == null && factTag != "event")
							{
								switch(factTag) {
									case "origin":
										type = "Origin";
										factTag = "event";
										break;
									case "ordinance":
										type = "Ordinance";
										factTag = "event";
										break;
									case "destination":
										type = "Destination";
										factTag = "event";
										break;
									case "marriageend":
										type = "Marriage Ending";
										factTag = "event";
										break;
									case "personid":
									case "idno":
									case "uid":
									case "numchildren":
									case "nummarriages":
										skip = true;
										break;
								}
							}

							// Check for union type (FactATypeID.Marriage)...
							if(!skip && fact == null && factTag == "event" && !string.IsNullOrEmpty(type))
							{
								FactTypeID ftid;
								if(rid > 0)
								{
									// Check for union type (FactATypeID.Marriage)...
									if(IsUnionType(_nPID, rid, type, node, out ftid))
									{
										fact = new XMLParseFact(_importProvider, _person, _nPID, rid, node, ftid, IsPreferredFact(rid, ftid), isPrivate);

										// Relationship types other than the default Marriage also
										// register a custom XMLParseMarriage for the union in the
										// relationships list.
										if(ftid != FactTypeID.Marriage)
										{
											XMLParseMarriage fm = new XMLParseMarriage(_importProvider, _nPID, "custom", rid, null);
											_importProvider._gbWrapper._relationships.Add(fm);
										}
									}
										// Check for relationship status...
									else if(IsUnionStatus(_nPID, rid, type, node, out ftid))
									{
										// A fact type id of zero or below from the status lookup
										// means no fact is made.
										if(((int)ftid) > 0)
										{
											fact = new XMLParseFact(_importProvider, _person, _nPID, rid, node, ftid, IsPreferredFact(rid, ftid), isPrivate);
										}
											// Child Event ignored...
										else
										{
											skip = true;
										}
									}
									else
									{
										factType = _importProvider._factTypes.GetCustomMrg(type);
										fact = new XMLParseFact(_importProvider, _person, _nPID, rid, node, (FactTypeID)factType.FactTypeId, IsPreferredFact(rid, (FactTypeID)factType.FactTypeId), isPrivate);
									}
								}
								else
								{
									factType = _importProvider._factTypes.GetCustomInd(type);
									fact = new XMLParseFact(_importProvider, _person, node, (FactTypeID)factType.FactTypeId, IsPreferredFact(_nPID, (FactTypeID)factType.FactTypeId), isPrivate);
								}
							}
						}

						if(fact == null && !skip)
						{
							FactTypeID ftid;
							switch(factTag)
							{
								case "name":
									ftid = FactTypeID.PersonFullName;
									// AKA and Nickname types select alternate name fact types; any
									// other type stays a full name.
									if(type == "AKA")
									{
										ftid = FactTypeID.PersonAKA;
									}
									else if(type == "Nickname")
									{
										// lazy init of the nickname fact type
										if(_importProvider._nicknameFID == FactTypeID.Unknown)
										{
											ImportFactType importFactType = _importProvider._factTypes.GetCustomInd("Nickname");
											_importProvider._nicknameFID = (FactTypeID)importFactType.FactTypeId;
										}
										ftid = _importProvider._nicknameFID;
									}

									// isLiving holds whether this is the first fact of its type
									// for the person, and so flagged as preferred.
									isLiving = IsPreferredFact(_nPID, ftid);

									XMLParseName name = new XMLParseName(_importProvider, _person, node, ftid, isLiving);
									nameFact = name.NameFact;

									if(isPrivate)
									{
										nameFact.Private = true;
										nameFact.Save();
									}

									// A title taken from the name's ni part becomes its own
									// PersonTitle fact.
									if(string.IsNullOrEmpty(name.Title)) break;

									isLiving = IsPreferredFact(_nPID, FactTypeID.PersonTitle);
									_importProvider.DbWrapper.CreateFact(_person, FactTypeID.PersonTitle, name.Title, isLiving);
									break;

								case "gender":
									// Codes are 0 male, 1 female and 2 unknown, chosen from the
									// first character of the first child's text, so "Male" gives
									// 0.
									int gender = 2; // unknown
									string gn = node.FirstChild.InnerText;

									if(gn[0] == 'M')
									{
										gender = 0; // male
									}
									else if(gn[0] == 'F')
									{
										gender = 1; // female
									}

									isLiving = IsPreferredFact(_nPID, FactTypeID.PersonSex);
									IDbFact sexFact = _importProvider.DbWrapper.CreateFact(_person, FactTypeID.PersonSex, gender.ToString(), isLiving);
									if(isPrivate)
									{
										sexFact.Private = true;
										sexFact.Save();
									}

									// Only the first gender fact is set as preferred on the
									// person.
									if(!isLiving) break;

									_person.SetFactPreferred(sexFact);
									break;

								case "address":
									StringBuilder addr = new StringBuilder();
									XmlNode addrNode = node.FirstChild;
									while(addrNode != null)
									{
										// wad parts are joined with " / ", so parts A and B give
										// "A / B".
										if(addrNode.Name == "wad")
										{
											if(addr.Length > 0)
											{
												addr.Append(" / ");
											}

											addr.Append(addrNode.InnerText);
										}

										addrNode = addrNode.NextSibling;
									}

									if(addr.Length > 0)
									{
										IDbFact addrFact = _importProvider.DbWrapper.CreateFact(_person, FactTypeID.PersonLocation, addr.ToString(), IsPreferredFact( _nPID, FactTypeID.PersonLocation));
										if(isPrivate)
										{
											addrFact.Private = true;
											addrFact.Save();
										}
									}
									break;
							}
						}
					}

					node = node.NextSibling;
				}

				// NameFactId 0 means no preferred name fact was set by any name element.
				if(_person.NameFactId == 0)
				{
					// created an individual without a name, this is very weird, but can happen (testing this)...
					nameFact = _importProvider.DbWrapper.CreatePreferredFact(_person, FactTypeID.PersonFullName, "//");
					_person.SetFactPreferred(nameFact);
				}

				if(_person.SexFactId == 0)
				{
					IDbFact sexFact = _importProvider.DbWrapper.CreatePreferredFact(_person, FactTypeID.PersonSex, ((int)Gender.Unknown).ToString());
					_person.SetFactPreferred(sexFact);
				}

				// Citations found directly under the person attach to the last name fact created,
				// after all elements are read.
				if(nameFact != null && cites != null && cites.Count > 0)
				{
					foreach(XmlNode c in cites)
					{
						XMLParseSource.ProcessSourceCitation(_importProvider, nameFact, c);
					}
				}
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}

		internal bool IsUnionType(int pid, int rid, string info, XmlNode node, out FactTypeID ftid)
		{
			// ftid starts as Marriage. Friends, partners, single, and event with children replace
			// it with Unknown; private and other with children keep Marriage.
			ftid = FactTypeID.Marriage;
			if(string.IsNullOrEmpty(info)) return false;

			bool isUnionType = false;
			RelationshipNature rn = RelationshipNature.Unknown; 
			string descr = null;

			switch(info.ToLower())
			{
				case "friends":
					rn = RelationshipNature.Friends; 
					isUnionType = true;
					descr = GlobalStrings.Friends;
					ftid = FactTypeID.Unknown;
					break;

				case "partners":
					rn = RelationshipNature.Partners; 
					isUnionType = true;
					descr = GlobalStrings.Partners;
					ftid = FactTypeID.Unknown;
					break;

				case "single":
					rn = RelationshipNature.Single; 
					isUnionType = true;
					descr = GlobalStrings.Single;
					ftid = FactTypeID.Unknown;
					break;

				case "private":
					// Private, other and event count as a relationship type only with child nodes.
					// IsUnionStatus accepts the same words only without child nodes, so each such
					// element matches exactly one of the two methods.
					if(node.HasChildNodes)
					{
						// Has associates(?)...not certain
						rn = RelationshipNature.Private; 
						isUnionType = true;
						descr = GlobalStrings.PrivateRelationshipType;
					}
					break;

				case "other":
					if(node.HasChildNodes)
					{
						// Has associates(?)...not certain
						rn = RelationshipNature.Other; 
						isUnionType = true;
						descr = GlobalStrings.OtherRelationshipType;
					}
					break;

				case "event":
					// External Note
					if(node.HasChildNodes)
					{
						// Has a child note...not certain
						rn = RelationshipNature.Unknown;
						isUnionType = true;
						descr = GlobalStrings.UnknownRelationshipType;
						ftid = FactTypeID.Unknown;
					}
					break;
			}

			// Store it so we can set the proper union details later
			if(isUnionType)
			{
				// The first relationship nature stored for a union xref is kept; later ones are
				// ignored.
				string tag = _importProvider.GenerateUnionXref(pid, rid);
				bool isNotAlreadyAdded = false;

				if(!_importProvider._unionType.ContainsKey(tag))
				{
					isNotAlreadyAdded = true;
					_importProvider._unionType.Add(tag, rn);
				}

				if(!string.IsNullOrEmpty(descr))
				{
					// can only use custom union fact types for non-default configurations...
					if(!isNotAlreadyAdded || ftid != FactTypeID.Marriage)
					{
						// Lookup fact types from the database...
						ImportFactType factType = _importProvider._factTypes.GetCustomMrg(descr);
						ftid = (FactTypeID)factType.FactTypeId;
					}
				}
			}

			return isUnionType;
		}

		internal bool IsUnionStatus(int pid, int rid, string info, XmlNode node, out FactTypeID ftid)
		{
			// ftid stays Unknown whenever false is returned.
			ftid = FactTypeID.Unknown;
			if(string.IsNullOrEmpty(info)) return false;

			bool isUnionStatus = false;
			RelationshipStatus rs = RelationshipStatus.Unknown; 
			string descr = null;

			switch(info.ToLower())
			{
				case "ongoing":
					rs = RelationshipStatus.Ongoing; 
					isUnionStatus = true;
					descr = GlobalStrings.Ongoing;
					break;

				case "spouse-death":
					rs = RelationshipStatus.DeathOfOneSpouse; 
					isUnionStatus = true;
					descr = GlobalStrings.DeathOfOneSpouse;
					break;

				case "private":
					if(!node.HasChildNodes)
					{
						// Has associates(?)...not certain
						rs = RelationshipStatus.Unknown; 
						isUnionStatus = true;
						descr = GlobalStrings.PrivateRelationshipStatus;
					}
					break;

				case "other":
					if(!node.HasChildNodes)
					{
						// Has associates(?)...not certain
						rs = RelationshipStatus.Unknown; 
						isUnionStatus = true;
						descr = GlobalStrings.OtherRelationshipStatus;
					}
					break;

				case "none":
					rs = RelationshipStatus.Unknown; 
					isUnionStatus = true;
					descr = GlobalStrings.NoneRelationshipStatus;
					break;

				case "event":
					// External Note
					if(!node.HasChildNodes)
					{
						// Has has no child nodes..., not certain
						rs = RelationshipStatus.Unknown;
						isUnionStatus = true;
						descr = GlobalStrings.UnknownRelationshipStatus;
					}
					break;
			}

			// Store it so we can set the proper union details later
			if(isUnionStatus)
			{
				string tag = _importProvider.GenerateUnionXref(pid, rid);
				// As with types, the first status stored for a union xref is kept.
				if(!_importProvider._unionStatus.ContainsKey(tag))
				{
					_importProvider._unionStatus.Add(tag, rs);
				}

				// Each matching case sets a description, so every match looks up the custom union
				// fact type of that name.
				if(!string.IsNullOrEmpty(descr))
				{
					// Lookup fact types from the database...
					ImportFactType factType = _importProvider._factTypes.GetCustomMrg(descr);
					ftid = (FactTypeID)factType.FactTypeId;
				}
			}

			return isUnionStatus;
		}
	}
}
