/*
 * Holds a service's name, display name, status text and description, each defaulting to "".
 */
namespace SpdUp.Models;

public sealed class ServiceEntry
{
    public string ServiceName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Status { get; set; } = "";
    public string Description { get; set; } = "";
}
