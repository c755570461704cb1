using UnityEngine;

/// <summary>
/// This property attribute is used in the Inspector to specify that a string property
/// should have a popup of conversation choices.
/// </summary>
public class ConversationNameAttribute : PropertyAttribute
{
	/// <summary>
	/// The attribute carries no data; only its presence on a field matters.
	/// </summary>
	public ConversationNameAttribute()
	{
	}
}
