/*
 * Values shared across the program: the hub route and query parameter names that BuildHubUrl
 * joins, the two role names, and numeric defaults.
 */
namespace BraviNia.Shared
{
	public static class Constants
	{
		/// <summary>
		/// The route BuildHubUrl appends.
		/// </summary>
		public const string HubRoute = "/relayhub";

		public const string AccessKeyQueryParam = "key";

		public const string RoleQueryParam = "role";

		public const string RoleClient = "client";

		public const string RoleTechnician = "technician";

		/// <summary>
		/// Default length for SessionCodeGenerator.Generate, which throws unless the length is
		/// between 4 and 10.
		/// </summary>
		public const int SessionCodeDigits = 6;

		public const int TargetFrameRate = 8;

		public const int JpegQuality = 55;
	}
}
