// Stand-in for SUI (SUI.ISdkSettingsRegistrationDriver): the driver type the SDK lifecycle hands out; its members come with the SUI stand-in.
namespace SUI;

public partial interface ISdkSettingsRegistrationDriver
{
}
