/*
 * Describes one web app: its name, URL and publish profile XML, plus the id, name and SKU of its
 * App Service plan.
 */
namespace Contracts.Dto
{
    public class WebAppDto
    {
        public string Name { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
        public string PublishProfileXml { get; set; } = string.Empty;
        public string AppServicePlanId { get; set; } = string.Empty;
        public string AppServicePlanName { get; set; } = string.Empty;
        public string AppServicePlanSku { get; set; } = string.Empty;
    }
}
