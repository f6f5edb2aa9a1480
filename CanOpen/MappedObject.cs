/*
 * Wraps one sub-entry of a device's object dictionary, exposing its name, its type-checked value,
 * a string form, and one callback slot over the entry's callback list.
 */
using System;
using System.Linq;

namespace CanOpen
{
public class MappedObject
{
	private CanOpenDev.ODSubEntry entry;
	
	public MappedObject(UInt16 index, byte subindex, CanOpenDev device)
	{
		this.entry = device.ObjectDictionary[index].SubEntry[subindex];
	}
	
	public string Name
	{
		get { return this.entry.Name; }
	}
	
	public object Value
	{
		get { return this.entry.Value; }
		set
		{
			try
			{
				// The new value's runtime type must equal the current one, so an Int32 cannot
				// replace a UInt16 value.
				if (this.entry.Value.GetType() == value.GetType())
					this.entry.Value = value;
				else
					throw new ArgumentException("Value is not a " + this.entry.Value.GetType().Name);
			}
			catch (Exception e)
			{
				System.Diagnostics.Debug.WriteLine("Exception while setting MappedObject Value: " + e.Message);
				throw;
			}
		}
	}
	
	public string StringValue
	{
		get { return this.entry.Value.ToString(); }
	}
	
	public Func<CanOpenDev, UInt16, byte, UInt32> Callback
	{
		get { return this.entry.Callbacks.FirstOrDefault(); }
		set
		{
			// Setting replaces all registered callbacks with this one.
			this.entry.Callbacks.Clear();
			this.entry.Callbacks.Add(value);
		}
	}
}

}
