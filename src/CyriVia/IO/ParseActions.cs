namespace CyriVia.IO
{
    	/// <summary>
	/// Defines the behavior if the source file do not contain all fields of the destination record.
	/// </summary>
	public enum MissingFieldAction
	{
		/// <summary> The whole line is considered an error line and the ParseError event is raised </summary>
		ParseError,
		/// <summary> Assign an empty (<c>string.Empty</c>) value to the destination field </summary>
		ReplaceByEmpty,
		/// <summary> Assign a null value to the destination field </summary>
		ReplaceByNull
	}

	/// <summary>
	/// Defines what happen when an error is found while processing the file.
	/// </summary>
	public enum ParseErrorAction
	{ 
		/// <summary> A ParseError event is raised, the consumer can change the behavior with the ErrorMode property </summary>
		RaiseEvent,
		/// <summary> The line is discarded and the parsing continues to the next line </summary>
		AdvanceToNextLine,
		/// <summary> A ParseException is thrown immediately and the parsing is abandoned </summary>
		ThrowException
	}
}
