/*
 * Gives each plugin step the task it runs in and reaches the session, plugin and settings through
 * that task on every access.
 */
using Elravo.Api;

namespace Elravo.VoiceOverHelper.Shared
{
    public class BasePluginStep
    {
        public EnrichedAsyncTask Task { get; private set; }
        public ApiSession Session { get { return Task.Session; } }
        public Plugin Plugin { get { return Task.Plugin; } }
        public VoiceOverSettings Settings { get { return Task.Settings;  } }


        protected BasePluginStep(EnrichedAsyncTask aTask)
        {
            Task = aTask;
        }
    }
}
