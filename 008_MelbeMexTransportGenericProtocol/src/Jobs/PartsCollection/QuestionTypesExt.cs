namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.PartsCollection
{
	/// <summary>
	/// Question types beyond QuestionTypes. Callers cast them to QuestionTypes, so they start clear
	/// of its values.
	/// </summary>
	public enum QuestionTypesExt
	{
		ShortInt = 100,
		LookupList = 101,
	}
}
