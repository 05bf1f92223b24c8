/*
 * Every thirty minutes, unless the plugin is disabled, this worker requests the tags of the
 * Visible and Manual categories from the SailPlay user service. It then logs the tag values under
 * each category's enum name.
 */
using Plugin.Sdk.Attributes;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Services;
using System;
using System.Linq;
using Awesome.Worker.Base;
using Serilog;

namespace Plugin.App.Workers
{
    [Precreation]
    public class TagsWorker : BaseWorker
    {
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;

        public TagsWorker(
            ISailPlayUserService sailPlayUserService,
            RemoteConfigurationService<SailPlayPluginConfig> configurationService,
            ILogger logger) : base(nameof(TagsWorker), TimeSpan.FromMinutes(30), false, logger)
        {
            _configurationService = configurationService;
            _sailPlayUserService = sailPlayUserService;

            Start();
        }

        /// <inheritdoc />
        public override void Elapsed()
        {
            if (_configurationService.Get().PluginDisabled) return;

            var categoryIds = new[] { TagCategoryName.Visible, TagCategoryName.Manual };

            foreach (var categoryId in categoryIds)
            {
                // When GetCategoryTags returns null, the null-conditional chain gives a null
                // array, and that null is logged as it is.
                var tags = _sailPlayUserService.GetCategoryTags(categoryId, true)?.Select(x => x.TagValue).ToArray();
                Logger.Information("Updated list of category {CategoryName} tags: {Tags}", Enum.GetName(typeof(TagCategoryName), categoryId), tags);
            }
        }
    }
}
