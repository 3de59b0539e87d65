/*
 * Supplies the filter values used during message evaluation, namely segment, SMB role and custom
 * tags, alongside per-message data that callers set. SelfSelectAgent reads a JSON settings file
 * under the local application data folder each time GetConfig is called, and returns an empty
 * config when reading or parsing throws. SegmentAgent resolves the segment once per process: it
 * prefers the file's value, then the device's "Segment" hypothesis group, then "Consumer".
 * FilterDataSource reads SmbRole and CustomTags fresh from the file on every access, but always
 * takes the segment from the cached SegmentAgent.
 */
using System;
using System.Collections.Concurrent;
using Evritra.Modern.CoreTypes.Contracts.CategorySettings;
using Evritra.Modern.CoreTypes.Contracts.SystemInformation;
using Evritra.Modern.Utilities.Patterns.Ioc;
using Evritra.Modern.Utilities.Services.Storage.KeyValueStorage.FlatFileStorage;
using Evritra.Modern.Utilities.Services.Wrappers.Settings;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Jsonlogic.Model;
using Newtonsoft.Json;
using GenericMessagingPlugin.Services.Repositories.Transaction;
using GenericMessagingPlugin.Shared;
using GenericMessagingPlugin.Utilities;

namespace GenericMessagingPlugin.Services.Evaluation.DataSource
{
   public class SegmentAgent
   {
      private static readonly Lazy<SegmentAgent> Instance =
         new Lazy<SegmentAgent>(() => new SegmentAgent());
      
      public string Segment { get; private set; }

      private SegmentAgent()
      {
         // Computed once in the constructor, so later edits to the settings file leave Segment
         // unchanged for the life of the process.
         Segment = SelfSelectAgent.GetInstance().GetConfig().Segment;
         if (string.IsNullOrEmpty(Segment))
         {
            var deviceFilterHelper = new DeviceFilterHelper();
            // Reached for a null or empty file value; "Consumer" applies only when the hypothesis
            // group is also null.
            Segment = deviceFilterHelper.GetHypothesisGroup("Segment") ?? "Consumer";
         }
      }

      public static SegmentAgent GetInstance() => Instance.Value;
   }
   
   internal class SelfSelectConfig : SerializeUtil.Serialization<SelfSelectConfig>
   {
      [JsonProperty("customtags")]
      public string CustomTags { get; set; }
      [JsonProperty("segment")]
      public string Segment { get; set; }
      [JsonProperty("smbRole")]
      public string SmbRole { get; set; }
   }

   internal class SelfSelectAgent
   {
      private static readonly Lazy<SelfSelectAgent> Instance =
         new Lazy<SelfSelectAgent>(() => new SelfSelectAgent());

      private readonly ITextFileReader _fileReader;

      private SelfSelectAgent()
      {
         _fileReader = new TextFileReader();
      }

      public static SelfSelectAgent GetInstance() => Instance.Value;

      public SelfSelectConfig GetConfig()
      {
         try
         {
            return SelfSelectConfig.FromJson(_fileReader.ReadAllText(GetConfigFilePath()));
         }
         catch (Exception e)
         {
            LogUtil.Logger.Warn("Exception while GetConfig. ErrMsg: " + e.Message);
         }

         // Every property of an empty config is null, so callers see no segment, role or tags.
         return new SelfSelectConfig();
      }

      private string GetConfigFilePath()
      {
         var localAppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
         return $@"{localAppDataFolder}\Evritra\Vantage\SystemData\SelfSelect\selfselect.config";
      }
   }

   public class FilterDataSource : DefaultFilterData
   {
      private readonly SelfSelectAgent _selfSelectAgent;

      public FilterDataSource()
      {
         _selfSelectAgent = SelfSelectAgent.GetInstance();
      }

      public string SmbRole => _selfSelectAgent.GetConfig().SmbRole;

      public string Segment => SegmentAgent.GetInstance().Segment;

      /// <summary>
      /// Splits on commas without trimming, so "a, b" gives "a" and " b"; the result is null when
      /// no tags are set.
      /// </summary>
      public string[] CustomTags => _selfSelectAgent.GetConfig().CustomTags?.Split( new []{','});

      public DateTimeOffset OobeDateTime { get; set; }

      public string  MessageCreateDate { get; set; }
      public IMessageTransactionAgent TransactionAgent { get; set; }
      public Guid MessageId { get; set; }
   }
}
