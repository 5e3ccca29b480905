/*
 * Serializable wrapper whose constructor stores the given Folder in a public field.
 */
using System;
using TORTEZA.SysMessagingItems;

namespace TORTEZA.MboxEngine
{
	[Serializable]
	public class FolderObject
	{
		public Folder objFolder;

		public FolderObject(Folder p_objFolder)
		{
			objFolder = p_objFolder;
		}
	}
}
