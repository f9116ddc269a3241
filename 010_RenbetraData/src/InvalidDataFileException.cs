/*
 * Exception type carrying a message and optionally an inner exception for data-file errors.
 */
namespace Renbetra.Data;

public class InvalidDataFileException : Exception
{
	public InvalidDataFileException()
	{
	}

	public InvalidDataFileException(string message)
		: base(message)
	{
	}

	public InvalidDataFileException(string message, Exception inner)
		: base(message, inner)
	{
	}
}
