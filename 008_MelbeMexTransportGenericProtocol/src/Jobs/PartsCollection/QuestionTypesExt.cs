namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.PartsCollection
{
	/// <summary>
	/// Other names for question types. Callers cast them to QuestionTypes, so each is the value of the type it asks as.
	/// </summary>
	public enum QuestionTypesExt
	{
		ShortInt = Lists.QuestionTypes.Numeric,
		LookupList = Lists.QuestionTypes.List,
	}
}
