/*
 * Wraps individual UPnP service actions as UPnPServiceAction subclasses. Each constructor passes
 * the action name and the number of input slots to the base class, then fills those slots through
 * write-only properties, and each property's index fixes the argument order. Results are read back
 * as typed casts over OutArray entries. The subscribe-queue actions share a UInt32 queue id, which
 * UPnPCreateSubscribeQueue returns and which UPnPSubscribe and UPnPReadSubscribeQueue take.
 */
using System;

namespace UPnP
{
	class UPnPBrowse : UPnPServiceAction
	{
		/// <summary>
		/// browseflag is meant to be one of the two constants declared below. The filter "*", the
		/// starting index "0" and the empty sort criteria are only defaults, and the public setters
		/// can replace them before the action is used.
		/// </summary>
		public UPnPBrowse(string browseflag, string path) : base("Browse", 6)
		{
			ObjectID = path;
			BrowseFlag = browseflag;
			Filter = "*";
			StartingIndex = "0";
			RequestedCount = 0;
			SortCriteria = "";
		}
		/// <summary>
		/// The properties are setter-only, so a value written into a slot cannot be read back
		/// through this class.
		/// </summary>
		public string ObjectID { set { InParameters[0] = value; } }
		public string BrowseFlag { set { InParameters[1] = value; } }

		public string Filter { set { InParameters[2] = value; } }

		public string StartingIndex { set { InParameters[3] = value; } }

		public uint RequestedCount { set { InParameters[4] = value; } }

		public string SortCriteria { set { InParameters[5] = value; } }

		public const string BROWSECHILDREN = "BrowseDirectChildren";
		public const string BROWSEMETADATA = "BrowseMetadata";

		//OUT Parameters
		public string Result { get { return (string)OutArray[0]; } }
		/// <summary>
		/// These are unboxing casts: if the slot holds a different type, reading the property
		/// throws InvalidCastException.
		/// </summary>
		public UInt32 NumberReturned { get { return (UInt32)OutArray[1]; } }
		public UInt32 TotalMatches { get { return (UInt32)OutArray[2]; } }
		public UInt32 UpdateID { get { return (UInt32)OutArray[3]; } }
	}

	class UPnPAddChild : UPnPServiceAction
	{
		public UPnPAddChild(string path, string itemData): base ("X_NORLANOR_AddChild", 4)
		{
			ContainerID = path;
			MetaData = itemData;
			Index = -1; //add to end of list
			UpdateID = -1;
		}

		public string ContainerID { set { InParameters[0] = value; } }
		public string MetaData { set { InParameters[1] = value; } }
		public int Index { set { InParameters[2] = value; } }
		public int UpdateID { set { InParameters[3] = value; } }
	}

	class UPnPRemoveChildren : UPnPServiceAction
	{
		/// <summary>
		/// count defaults to 1, so a caller that passes only an index removes a single child at
		/// that position.
		/// </summary>
		public UPnPRemoveChildren(string path, int index, int count = 1)
			: base("X_NORLANOR_RemoveChildren", 4)
		{
			ContainerID = path;
			Index = index;
			Count = count;
			UpdateID = -1;
		}

		public string ContainerID { set { InParameters[0] = value; } }
		public int Index { set { InParameters[1] = value; } }
		public int Count { set { InParameters[2] = value; } }
		public int UpdateID { set { InParameters[3] = value; } }
	}

	class UPnPGetSystemID : UPnPServiceAction
	{
		public UPnPGetSystemID() : base("GetSystemID", 0)
		{
		}

		public string SystemID { get { return (string)OutArray[0]; } }
	}

	class UPnPGetActive : UPnPServiceAction
	{
		public UPnPGetActive() : base("GetActive", 0)
		{
		}

		/// <summary>
		/// The first output slot must hold a boxed bool for this cast to succeed.
		/// </summary>
		public bool Active { get { return (bool)OutArray[0]; } }
	}

	class UPnPUpdateObject : UPnPServiceAction
	{
		public UPnPUpdateObject(string objectId, string currentValue, string newValue) : base("UpdateObject", 3)
		{
			ObjectID = objectId;
			CurrentTagValue = currentValue;
			NewTagValue = newValue;
		}

		public string ObjectID { set { InParameters[0] = value; } }
		public string CurrentTagValue { set { InParameters[1] = value; } }
		public string NewTagValue { set { InParameters[2] = value; } }
	}

	class UPnPCreateSubscribeQueue : UPnPServiceAction
	{
		public UPnPCreateSubscribeQueue() : base("X_NORLANOR_CreateSubscribeQueue", 0)
		{
		}

		public UInt32 QueueID { get { return (UInt32)OutArray[0]; } }
	}

	class UPnPSubscribe : UPnPServiceAction
	{
		/// <summary>
		/// queueId has the same type as the QueueID that UPnPCreateSubscribeQueue reports, and
		/// UPnPReadSubscribeQueue takes it as well.
		/// </summary>
		public UPnPSubscribe(UInt32 queueId, string objectId) : base("X_NORLANOR_Subscribe", 2)
		{
			QueueID = queueId;
			ObjectID = objectId;
		}

		public UInt32 QueueID { set { InParameters[0] = value; } }
		public string ObjectID { set { InParameters[1] = value; } }
	}

	class UPnPReadSubscribeQueue : UPnPServiceAction
	{
		/// <summary>
		/// Events is a JSON array of the object ids changed since the last read, "[]" when none.
		/// </summary>
		public UPnPReadSubscribeQueue(UInt32 queueId) : base("X_NORLANOR_ReadSubscribeQueue", 1)
		{
			QueueID = queueId;
		}

		public UInt32 QueueID { set { InParameters[0] = value; } }
		public string Events { get { return (string)OutArray[0]; } }
	}
}
