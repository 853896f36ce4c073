/// <summary>
/// Holds a found USB device's identifier and description.
/// </summary>
internal struct UsbDeviceInfo
{
	private string deviceId;

	/// <summary>
	/// Gets or sets the device identifier.
	/// </summary>
	/// <value>The device identifier.</value>
	public string DeviceId
	{
		get
		{
			return deviceId;
		}
		set
		{
			deviceId = value;
		}
	}

	private string description;

	/// <summary>
	/// Gets or sets the description.
	/// </summary>
	/// <value>The description.</value>
	public string Description
	{
		get
		{
			return description;
		}
		set
		{
			description = value;
		}
	}

	public UsbDeviceInfo(string deviceId, string description)
	{
		// A struct constructor must assign every field before calling property setters, which are
		// instance members, so both start as null.
		this.deviceId = null;
		this.description = null;
		this.DeviceId = deviceId;
		this.Description = description;
	}
}
