// A plain stand-in for the host framework BravaLor.Datasource2, which can't be had here: the members that
// TDatasourceZendesk uses, and what a host needs to drive a datasource (Initialize, Fields, GetRows, Failed
// and the log and progress events).
using System;
using System.Collections.Generic;

namespace BravaLor.Datasource2 {
    public enum TDatasourceFieldTypeEnum { dsFtString, dsFtTelNum, dsFtDisplayName, dsFtOrganization, dsFtEmail, dsFtUri }

    public enum TDatasourceStatusEnum { dsDownloading }

    public enum TDatasourceLogLevelEnum { dsLogErrorsOnly, dsLogCompact }

    public class TDatasourceField {
        public string Identifier { get; set; }
        public string FieldLabel { get; set; }
        public TDatasourceFieldTypeEnum FieldType { get; set; }
        public bool Disabled { get; set; }
    }

    public abstract class TDatasourceBase {
        private readonly List<TDatasourceField> mFields = new List<TDatasourceField>();
        private int mIndex = 0;

        public event Action<TDatasourceLogLevelEnum, string> LogEvent;
        public event Action<TDatasourceStatusEnum, int, int?> ProgressInfoEvent;

        public bool Failed { get; protected set; }
        public IReadOnlyList<TDatasourceField> Fields => mFields;

        public void Initialize(string aJsonDatasourceSettings, bool aFullImport) {
            mFields.Clear();
            CreateDatasourceFields();
            InitializeDatasource(aJsonDatasourceSettings, aFullImport);
        }

        /// <summary>Adds one batch of rows to aList; false once no rows remain or the datasource failed.</summary>
        public bool GetRows(int aRequestSize, List<string[]> aList) {
            return AddDatasourceRows(ref mIndex, aRequestSize, null, aList);
        }

        protected virtual void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport) {
            Failed = false;
            mIndex = 0;
        }

        protected abstract bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList);

        protected abstract void CreateDatasourceFields();

        protected void AddDatasourceField(TDatasourceField aField) {
            mFields.Add(aField);
        }

        protected void FireLogEvent(TDatasourceLogLevelEnum aLevel, string aMessage) {
            LogEvent?.Invoke(aLevel, aMessage);
        }

        protected void FireProgressInfoEvent(TDatasourceStatusEnum aStatus, int aCount, int? aTotal) {
            ProgressInfoEvent?.Invoke(aStatus, aCount, aTotal);
        }
    }
}
