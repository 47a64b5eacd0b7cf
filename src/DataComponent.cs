using System;

// Base of the data items kept in the project's data lists (MaterialData).
[Serializable]
public class DataComponent
{
}
