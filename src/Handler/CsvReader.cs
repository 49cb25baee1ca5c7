/*
 * Looks up a driver's BSOD rate in a comma-separated statistics file and pairs it with a version
 * taken from the file name. The first lookup parses the file into an in-memory list, and later
 * lookups reuse that list until ClearData drops it. A missing file leaves the list empty and a
 * failed parse leaves it null, so either way the next lookup reads the file again. A row matches
 * on OS, platform and driver ID, and the first hit is used.
 */
namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Handler
{
    #region Using

    using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
    using Torritix.DordeTor.Client.Logger;
    using Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface;
    using Torritix.DordeTor.Client.Utilities;
    using Microsoft.VisualBasic.FileIO;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.Versioning;

    #endregion Using

    [SupportedOSPlatform("windows")]
    public class CsvReader : ICsvReader
    {
        #region Properties

        private readonly ILogger logger = LogManager.GetLogger(typeof(CsvReader));
        /// <summary>
        /// Set only after a whole file has parsed; ClearData and failed reloads leave the previous
        /// value in place, so it can outlive the list it came from.
        /// </summary>
        private string bsodFileVersion = string.Empty;
        /// <summary>
        /// Null before the first load, after ClearData and after a parse error; empty when the file
        /// did not exist.
        /// </summary>
        private List<DriversStaticalRecordInfo> statisticalRecordInfo;

        #endregion Properties

        #region Methods

        /// <summary>
        /// Always returns an object: with no matching row BsodRate keeps its default, and on an
        /// exception the error is logged and whatever was filled so far is returned.
        /// </summary>
        public BsodRateInformation GetBSODRateAndVersion(string csvFilePath, string os, string platform, string driverID)
        {
            BsodRateInformation bsodInfo = new BsodRateInformation();
            try
            {
                if (this.statisticalRecordInfo is null || this.statisticalRecordInfo.Count == 0)
                {
                    this.GetStatisticalRecordInfoFromCsv(csvFilePath);
                }
                DriversStaticalRecordInfo driverStatisticInfoFromCsvFile = this.GetBsodInfo(os, platform, driverID);
                if (driverStatisticInfoFromCsvFile is not null)
                {
                    bsodInfo.BsodRate = driverStatisticInfoFromCsvFile.BsodRate;
                }
                // The version is set even when no row matched.
                bsodInfo.Version = this.bsodFileVersion;
            }
            catch (Exception ex)
            {
                this.logger.Error("Error occurred while getting BSODRate from the file: " + ex.Message);
            }
            return bsodInfo;
        }

        public void ClearData()
        {
            statisticalRecordInfo = null;
        }

        private void GetBsodVersionFromFileName(string csvFilePath)
        {
            this.logger.Info("Getting BSOD info");
            FileInfo fileInfo = new FileInfo(csvFilePath);
            // Strips the extension, then takes the second dash-separated piece as the version; for
            // example catalog-12.csv gives 12, while a name with no dash leaves the previous
            // version unchanged.
            string filenameWithOutExtension = fileInfo.Name.Substring(0, fileInfo.Name.LastIndexOf(fileInfo.Extension));
            string[] fileNames = filenameWithOutExtension.Split('-');

            if (fileNames.Length > 1)
            {
                this.bsodFileVersion = fileNames[1];
            }
        }

        private DriversStaticalRecordInfo GetBsodInfo(string os, string platform, string driverID)
        {
            DriversStaticalRecordInfo csvInfo = null;
            if (this.statisticalRecordInfo is not null)
            {
                // The os argument is tested with StrContains against the row's OS, and driver ID
                // and platform are compared with EqualsIgnoreCase; FirstOrDefault makes the
                // earliest matching row in file order win.
                csvInfo = this.statisticalRecordInfo.FirstOrDefault(i => os.StrContains(i.OS, StringComparison.InvariantCultureIgnoreCase)
                                                    && i.Driver_Id.EqualsIgnoreCase(driverID)
                                                    && i.Platform.EqualsIgnoreCase(platform));
            }
            return csvInfo;
        }

        private void GetStatisticalRecordInfoFromCsv(string filepath)
        {
            this.logger.Info("Getting list of driver statistic info");
            // Reset before the existence check so a missing file yields an empty list, which makes
            // the next lookup retry the read.
            this.statisticalRecordInfo = new List<DriversStaticalRecordInfo>();
            if (!File.Exists(filepath))
            {
                return;
            }
            try
            {
                using (TextFieldParser textReader = new TextFieldParser(filepath))
                {
                    textReader.TextFieldType = FieldType.Delimited;
                    textReader.SetDelimiters(",");
                    while (!textReader.EndOfData)
                    {
                        string[] fields = textReader.ReadFields();
                        DriversStaticalRecordInfo driversInfo = new DriversStaticalRecordInfo();
                        // Rows with fewer than seven fields are skipped; columns 0, 2, 3 and 6 map
                        // to OS, platform, driver ID and rate, and no row is treated as a header.
                        if (fields.Length >= 7)
                        {
                            driversInfo.OS = fields[0];
                            driversInfo.Platform = fields[2];
                            driversInfo.Driver_Id = fields[3];
                            driversInfo.BsodRate = fields[6];
                            this.statisticalRecordInfo.Add(driversInfo);
                        }
                    }
                }
                this.GetBsodVersionFromFileName(filepath);
            }
            catch (Exception ex)
            {
                this.logger.Error("Error occurred while reading CSV file: " + ex.Message);
                // Discards the rows read before the failure so a partly parsed file is never used
                // for lookups.
                this.statisticalRecordInfo = null;
            }
        }

        #endregion Methods
    }
}
