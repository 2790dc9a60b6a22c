/*
 * Holds three user-facing difficulty label strings as auto-properties on an ObjectBase record
 * type, each tagged with PropertyMetadata giving its display label.
 */
using System;
using Carbon.Core;

namespace Carbon.Attributes
{
	/// <summary>
	/// Miscellaneous user-facing strings
	/// </summary>
	[AttributeType(false)]
	public class GameMiscellaneousLocalizationAttributes : ObjectBase
	{
		[PropertyMetadata(true, "Easy Difficulty String")]
		public String EasyDifficultyString
		{
			get;
			set;
		}

		[PropertyMetadata(true, "Normal Difficulty String")]
		public String NormalDifficultyString
		{
			get;
			set;
		}

		[PropertyMetadata(true, "Hard Difficulty String")]
		public String HardDifficultyString
		{
			get;
			set;
		}
	}
}
