/*
 * Loops over the repeats of a path in a source message, one repeat per Process call.
 * PrepareItteration sets Iterator to 0, and the next Process then collects the text of every
 * repeat at FromPath into SiblingValues. Each call advances Iterator, publishes it as the
 * ForEachIterator variable, and writes the current repeat back into the message at tempPath. When
 * the list runs out, the first value is written back, the list is cleared and Iterator becomes -1.
 * PrepareItteration must run before the first Process.
 */
using DravaZo.Integrations;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace DravaZo.Functions.Settings
{
	[Serializable]

	public class ForEachTransformerAction : TransformerAction, ITransformerActionWithPair
	{

		#region constructors
		/// <summary>
		/// Default constructor
		/// </summary>
		public ForEachTransformerAction()
		{
		}

		#endregion

		#region private variables
		private bool isPairSelected=false;
		#endregion // private variables

		#region public properties
		/// <summary>
		/// Resets all loop state. Because Process collects repeats only when Iterator is 0, calling
		/// this is what makes the next Process read the message again.
		/// </summary>
		public override void PrepareItteration(WorkflowInstance workflowInstance)
		{
			Iterator = 0;
			workflowInstance.SetVariable("ForEachIterator", "0");
			SiblingValues = new List<string>();
			NextLocation = 0;
			tempPath = "";
		}

		[AiIgnore]
		[JsonIgnore]
		public int NextLocation { get; set; }


		[AiIgnore]
		[JsonIgnore]
		public int Iterator { get; set; }

		public override string ToString()
		{
			return "For Each";
		}

		public int PairId { get; set; }
		[JsonIgnore]
		[AiIgnore]
		public bool IsPairSelected
		{
			get
			{
				return isPairSelected;
			}
			set
			{
				isPairSelected = value;
				NotifyPropertyChanged("IsPairSelected");
			}
		}
		public override void Process(WorkflowInstance workflowInstance)
		{
			// Collection happens only on the first call after PrepareItteration. After a finished
			// loop Iterator is -1, so later calls do not read the message again. If the message is
			// missing, nothing is collected and the loop ends on this call.
			if (Iterator == 0)
			{
				IMessage aMessage = workflowInstance.GetMessage(FromSetting, FromDirection);
				if (aMessage != null)
				{
					XMLMessage xmlMessage = aMessage as XMLMessage;
					if (xmlMessage != null)
					{
						xmlMessage.CreateNamespaceManager(FromNamespaces);
					}
					tempPath = FromPath;

					switch (FromType)
					{
						case MessageTypes.HL7V2:
							{
								IHL7Message aHL7Message = aMessage as IHL7Message;
								if (aHL7Message != null)
								{
									// A field path collects every repeat of that field, and a
									// segment path collects every segment with the same header.
									// Any other part throws. A path that resolves to null collects
									// nothing.
									IHL7Part hl7Part = aHL7Message.GetPart(FromPath);
									if (hl7Part != null)
									{
										IHL7Field hl7Field = hl7Part as IHL7Field;
										if (hl7Field != null)
										{
											// We are looping over a field path
											//   so iterate through all of the fields.
											foreach (IHL7Field repeatValue in hl7Field.GetRelatedRepeatFields())
											{
												// Checked once for each collected item.
												workflowInstance.CheckTraceExecution();
												SiblingValues.Add(repeatValue.Text);
											}
										}
										else
										{
											IHL7Segment aSegment = hl7Part as IHL7Segment;
											if (aSegment != null)
											{
												foreach (IHL7Segment foundSegment in aHL7Message.GetSegments(aSegment.Header))
												{
													workflowInstance.CheckTraceExecution();
													SiblingValues.Add(foundSegment.Text);
												}
											}
											else
											{
												throw new Exception("The 'For each' transformer is bound to the path '" + FromPath + "' which is not a repeatable value.  You must bind either to a Field or a Segment Value.  E.g. PID-13 is all the patients home phone numbers.  OBX is all the OBX segments.");
											}
										}
									}
								}
								break;
							}

						case MessageTypes.XML:
						case MessageTypes.HL7V3:
							{
								// An explicit index is rejected because tempPath appends "[1]"
								// itself. For example, Customer/phonenumber reads [1], [2] and so
								// on, and the values are written back at Customer/phonenumber[1].
								if (FromPath.EndsWith("]", StringComparison.Ordinal))
								{
									throw new Exception($"The path in a for each transformer should not end with an explicit instance.  For instance the path Customer/phonenumber[1] implies that you want to loop over every instance of the first phone number rather than ever phone number.  The path should have been Customer/phonenumber. You need to remove the instance [x] from end of this path: { FromPath}");
								}

								tempPath = FromPath + "[1]";
								// Reads indexes 1 to 99,999 and stops at the first empty result,
								// so an empty repeat ends the collection at that point.
								for (int i = 1; i < 100000; i++)
								{
									workflowInstance.CheckTraceExecution();
									string aXMLPart = ((IXmlMessage)aMessage).GetStructureAtPath(FromPath + $"[{i}]");
									if (String.IsNullOrEmpty(aXMLPart))
									{
										break;
									}
									SiblingValues.Add(aXMLPart);
								}
								break;
							}

						case MessageTypes.FHIR:
						case MessageTypes.JSON:
							{
								if (FromPath.EndsWith("]", StringComparison.Ordinal))
								{
									throw new Exception($"The path in a for each transformer should not end with an explicit instance.  For instance the path Customer/phonenumber[1] implies that you want to loop over every instance of the first phone number rather than ever phone number.  The path should have been Customer/phonenumber. You need to remove the instance [x] from end of this path: { FromPath}");
								}

								tempPath = FromPath + "[1]";
								for (int i = 1; i < 100000; i++)
								{
									workflowInstance.CheckTraceExecution();
									string aJsonPart = ((IJsonMessage)aMessage).GetStructureAtPath(FromPath + $"[{i}]");
									if (String.IsNullOrEmpty(aJsonPart))
									{
										break;
									}
									SiblingValues.Add(aJsonPart);
								}
								break;
							}

						default:
							{
								throw new Exception($"The message type {Helpers.GetEnumDescription(FromType)} does not support iteration, so cannot be the reference of a ForEach transformer.");
							}
					}
				}
			}


			// -1 marks a finished loop, and it restarts at 1 with an empty list, so the next check
			// ends the loop again at once.
			if (Iterator == -1)
			{
				Iterator = 1;
			}
			else
			{
				Iterator++;
			}
			workflowInstance.SetVariable("ForEachIterator", Iterator.ToString());

			// Example with two repeats a and b: call 1 writes a and call 2 writes b. On call 3,
			// Iterator is 3 and the count is 2, so a is written back, ForEachIterator becomes "2"
			// and Iterator becomes -1. With no repeats, the first call sets ForEachIterator to "0"
			// and ends.
			if (SiblingValues.Count < Iterator)
			{
				if (Iterator > 0 && SiblingValues.Count > 0)
				{
					// Writes the first repeat back so the message ends the loop holding its first
					// value at tempPath again.
					SetTheFromValue(workflowInstance, SiblingValues[0], tempPath);
				}
				SiblingValues = new List<string>();
				// Reports the number of repeats actually visited, not the overshooting index.
				workflowInstance.SetVariable("ForEachIterator", (Iterator - 1).ToString());
				Iterator = -1;
			}
			else
			{
				SetTheFromValue(workflowInstance, SiblingValues[Iterator - 1], tempPath);
			}
		}

		/// <summary>
		/// Replaces the whole structure at path with fromValue. Every supported type takes the same
		/// call, and other types throw. A missing message is skipped.
		/// </summary>
		public void SetTheFromValue(WorkflowInstance workflowInstance, string fromValue, string path)
		{
			IMessage aMessage = workflowInstance.GetMessage(FromSetting, FromDirection);
			if (aMessage != null)
			{
				switch (FromType)
				{
					case MessageTypes.HL7V2:
						{
							// HL7 message must be the same - so treat as a normal ER7 message
							aMessage.SetStructureAtPath(path, fromValue);
							break;
						}

					case MessageTypes.FHIR:
					case MessageTypes.XML:
					case MessageTypes.HL7V3:
					case MessageTypes.JSON:
						{
							aMessage.SetStructureAtPath(path, fromValue);
							break;
						}

					default:
						{
							throw new Exception($"The message type {Helpers.GetEnumDescription(FromType)} does not support iteration, so cannot be the reference of a ForEach transformer.");
						}
				}
			}
		}

		/// <summary>
		/// Empty because Process writes directly to the source message.
		/// </summary>
		public override void SetTheToValue(WorkflowInstance workflowInstance, string fromValue) { }

		#endregion

		#region Nonserialized properties
		[JsonIgnore]
		public override string TransformerName { get { return "For Each"; } }
		#endregion


		#region private variables
		/// <summary>
		/// The position where each current repeat is written: FromPath for HL7, and FromPath plus
		/// "[1]" for XML, HL7 V3, FHIR and JSON.
		/// </summary>
		private string tempPath = "";

		/// <summary>
		/// Holds the collected repeat texts in order. Iterator minus one indexes the current one.
		/// </summary>
		private List<string> SiblingValues = new List<string>();

		public List<DravaZo.MessageFilters.MessageFilter> NewArrangedFilters { get; internal set; }
        #endregion
    }
}
