/*
 * Wraps an HL7 message so a debugger shows its text and its segments, both read through the
 * wrapped message on each access.
 */
namespace DravaZo.Functions
{
	public class HL7MessageDebuggingProxy
	{

		/// <summary>
		/// Hidden from the debugger so only the text and segment views appear.
		/// </summary>
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		public DravaZo.Integrations.IHL7Message BaseType { get; set; }

		/// <summary>
		/// Constructor
		/// </summary>
		public HL7MessageDebuggingProxy(DravaZo.Integrations.IHL7Message basetype)
		{
			this.BaseType = basetype;
		}
		public string Text
		{
			get
			{
				return ((DravaZo.Integrations.IHL7Part)this.BaseType).Text;
			}
		}
		public System.Collections.Generic.ICollection<DravaZo.Integrations.IHL7Segment> DebugHelperSegments
		{
			get
			{
				return this.BaseType.GetSegments();
			}
		}
	}


}
