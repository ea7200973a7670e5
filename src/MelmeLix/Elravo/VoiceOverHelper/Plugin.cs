/*
 * Declares the static Plugin class with two string constants, DisplayName and ContextName, both
 * dotted keys under one Elravo.VoiceOverHelper.Plugin prefix.
 */
using Elravo.Api;
using Elravo.Api.Plugins;
using Elravo.VoiceOverHelper.Properties;
using Elravo.Utils.Data;
using Elravo.VoiceOverHelper.Shared;

namespace MelmeLix.Elravo.VoiceOverHelper
{
	public static class Plugin
	{
		public const string DisplayName = "Elravo.VoiceOverHelper.Plugin.DisplayName";
		public const string ContextName = "Elravo.VoiceOverHelper.Plugin.ContextName";
	}
}
