/*
 * Loads the relay server address and an optional access key from JSON, and builds the hub
 * connection URL for a given role.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraviNia.Shared
{
	public class RelayEndpointSettings
	{
		public string RelayServerUrl { get; set; } = "https://relay.example";

		public string RelayAccessKey { get; set; } = string.Empty;

		/// <summary>
		/// A missing file, unreadable or invalid JSON, or a null deserialize result all yield
		/// default settings instead of an exception.
		/// </summary>
		public static RelayEndpointSettings LoadFromFile(string path)
		{
			if (!File.Exists(path))
			{
				return new RelayEndpointSettings();
			}
			try
			{
				string json = File.ReadAllText(path);
				var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
				return JsonSerializer.Deserialize<RelayEndpointSettings>(json, options) ?? new RelayEndpointSettings();
			}
			catch
			{
				return new RelayEndpointSettings();
			}
		}

		public string BuildHubUrl(string role)
		{
			string baseUrl = RelayServerUrl.TrimEnd('/');
			string query = "?" + Constants.RoleQueryParam + "=" + Uri.EscapeDataString(role);
			// The key parameter is appended only when a key is set.
			if (!string.IsNullOrEmpty(RelayAccessKey))
			{
				query += "&" + Constants.AccessKeyQueryParam + "=" + Uri.EscapeDataString(RelayAccessKey);
			}
			return baseUrl + Constants.HubRoute + query;
		}
	}
}
