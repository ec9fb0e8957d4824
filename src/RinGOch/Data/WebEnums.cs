/*
 * Enumerates kinds of web content, and the header fields a comparer can be keyed on.
 */
using System;

namespace RinGOch {
	public enum WebType {
		TextOnlyBoard = 0,
		ImageBoard = 1,
		FileBoard = 2,
		Page = 8,
		Wiki = 16,
		Blog = 32
	}
	
	public enum WebHeaderComparerField {
		Title = 0,
		Size = 1,
		Posts = 2,
		Update = 3,
		MgrUpdate = 4,
		Type = 5,
		Category = 6,
		Guid = 7
	}
}
