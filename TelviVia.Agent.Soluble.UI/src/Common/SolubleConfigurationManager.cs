using Newtonsoft.Json;
using TelviVia.Agent.Core.Configuration;
using TelviVia.Agent.Core.Models;
using Config = TelviVia.Agent.Core.Configuration.Models;

namespace TelviVia.Agent.Soluble.Common;

/// <summary>
/// The service settings plus the UI section the soluble window reads.
/// </summary>
public class SolubleConfigurationManager : ServiceConfigurationManager
{
    protected override void ReadFile()
    {
        LastConfiguration = JsonConvert.DeserializeObject<SolubleConfiguration>(File.ReadAllText(ResultantAppSettingsFilePath));
    }

    public class SolubleConfiguration : Config.Configuration
    {
        public UiConfiguration UiConfiguration { get; set; }
    }
}
