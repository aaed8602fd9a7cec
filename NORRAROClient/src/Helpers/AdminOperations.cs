/*
 * Two operations; RegisterProtocole is the first member and is the default.
 */
namespace NORRAROClient.Helpers
{
	public enum AdminOperations
	{
		RegisterProtocole,
		SetPermissions
	}
}
