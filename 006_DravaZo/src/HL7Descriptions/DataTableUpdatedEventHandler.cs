using System;

namespace DravaZo.HL7Descriptions
{
	/// <summary>
	/// Event from an HL7 Description when the underlying data gets updated
	/// </summary>
	/// <param name="sender">The object calling the event</param>
	/// <param name="e">Used to pass event data. Not used.</param>
	public delegate void DataTableUpdatedEventHandler(object sender, EventArgs e);
}
