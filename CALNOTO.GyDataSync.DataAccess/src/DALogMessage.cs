/*
 * Writes log and progress records as single inserts. DALog stamps a fresh LogID or the current
 * OperTime onto the entity, then hands it to a private method that inserts it into
 * lzj_GY_InterfaceLog or lzj_GY_WorkProgress. en_LogMessage and en_Progress carry the values
 * passed to Insert, and DALog keeps no state between calls.
 */
using System;
using Cloud.Public;


namespace CALNOTO.GyDataSync.DataAccess
{
    /// <summary>
    /// Its public methods only add the stamp; the private methods do the insert.
    /// </summary>
    public class DALog
    {
        /// <summary>
        /// 写日志
        /// </summary>
        /// <param name="db">事务操作</param>
        /// <param name="en_log">日志实体</param>
        public void SetLogMessage(DbFactory db, en_LogMessage en_log)
        {
            // Replaces any LogID already set, including the one the five-argument en_LogMessage
            // constructor assigns, so passing the same entity twice inserts two rows with
            // different ids.
            en_log.LogID = Guid.NewGuid().ToString();
            LogMessage(db, en_log);
        }

        /// <summary>
        /// 写进度
        /// </summary>
        /// <param name="db">事务操作</param>
        /// <param name="en_pro">进度实体</param>
        public void SetProgressState(DbFactory db, en_Progress en_pro)
        {
            // Overwrites OperTime with local time, so any value the caller set is lost.
            en_pro.OperTime = System.DateTime.Now;
            ProgressState(db, en_pro);
        }

        /// <summary>
        /// 内部方法储存日志
        /// </summary>
        private void LogMessage( DbFactory db, object data)
        {
            db.Insert("lzj_GY_InterfaceLog", data);
        }

        /// <summary>
        /// 内部方法储存进度
        /// </summary>
        private void ProgressState(DbFactory db, object data)
        {
            db.Insert("lzj_GY_WorkProgress", data);
        }
    }

    public class en_Progress
    {
        public en_Progress() { }
        /// <summary>
        /// The other status constructors chain into this one or the ten-argument one; UpNum and
        /// UpStatus are never set by any of them and stay 0.
        /// </summary>
        public en_Progress(string _ProgressID,string _AllWork,string _NowWork,int _AllNum,int _NowNum,int _NowStatus,string _WorkInfo) 
        {
            this.ProgressID = _ProgressID;
            this.AllWork = _AllWork;
            this.NowWork = _NowWork;
            this.AllNum = _AllNum;
            this.NowNum = _NowNum;
            this.NowStatus = _NowStatus;
            this.WorkInfo = _WorkInfo;
        }
        /// <summary>
        /// The _F22StyleID and _JDStyleID arguments are stored in ZhxOrder and GYOrder.
        /// </summary>
        public en_Progress(string _ProgressID, string _AllWork, string _NowWork, int _AllNum, int _NowNum, int _NowStatus, string _WorkInfo, string _F22StyleID, string _JDStyleID, string _OpJson)
        {
            this.ProgressID = _ProgressID;
            this.AllWork = _AllWork;
            this.NowWork = _NowWork;
            this.AllNum = _AllNum;
            this.NowNum = _NowNum;
            this.NowStatus = _NowStatus;
            this.WorkInfo = _WorkInfo;
            this.ZhxOrder = _F22StyleID;
            this.GYOrder = _JDStyleID;
            this.OpJson = _OpJson;
        }
        /// <summary>
        /// Leaves WorkInfo null.
        /// </summary>
        public en_Progress(string _ProgressID, string _AllWork, string _NowWork, int _AllNum, int _NowNum, int _NowStatus)
            : this(_ProgressID, _AllWork, _NowWork, _AllNum, _NowNum, _NowStatus, null) { }
        /// <summary>
        /// Casts the enum to its int value, so Successed is stored as 1 and Faled as -1.
        /// </summary>
        public en_Progress(string _ProgressID, string _AllWork, string _NowWork, int _AllNum, int _NowNum, EnumStatus _NowStatus, string _WorkInfo)
            : this(_ProgressID, _AllWork, _NowWork, _AllNum, _NowNum, (int)_NowStatus, _WorkInfo) { }
        public en_Progress(string _ProgressID, string _AllWork, string _NowWork, int _AllNum, int _NowNum, EnumStatus _NowStatus, string _WorkInfo, string _F22StyleID, string _JDStyleID, string _OpJson)
            : this(_ProgressID, _AllWork, _NowWork, _AllNum, _NowNum, (int)_NowStatus, _WorkInfo, _F22StyleID, _JDStyleID, _OpJson) { }
        /// <summary>
        /// 工作状态(NowStatus 的取值)
        /// </summary>
        public enum EnumStatus
        {
            NowRuning = 0,
            Successed = 1,
            Faled = -1
        }
        /// <summary>
        /// 进度ID
        /// </summary>
        public string ProgressID { get; set; }
        /// <summary>
        /// 总工作
        /// </summary>
        public string AllWork { get; set; }
        /// <summary>
        /// 当前工作
        /// </summary>
        public string NowWork { get; set; }
        /// <summary>
        /// 总数量
        /// </summary>
        public int AllNum { get; set; }
        /// <summary>
        /// 当前进度数量
        /// </summary>
        public int NowNum { get; set; }
        /// <summary>
        /// 当前工作状态
        /// </summary>
        public int NowStatus { get; set; }
        /// <summary>
        /// 信息
        /// </summary>
        public string WorkInfo { get; set; }
        /// <summary>
        /// 操作时间
        /// </summary>
        public DateTime OperTime { get; set; }
        /// <summary>
        /// 本地订单编号
        /// </summary>
        public string ZhxOrder { get; set; }
        /// <summary>
        /// 接口订单编号
        /// </summary>
        public string GYOrder { get; set; }
        /// <summary>
        /// 传输记录数
        /// </summary>
        public int UpNum { get; set; }
        /// <summary>
        /// 传输文件状态
        /// </summary>
        public int UpStatus { get; set; }
        /// <summary>
        /// 业务JSON字段
        /// </summary>
        public string OpJson { get; set; }
    }

    public class en_LogMessage
    {
        /// <summary>
        /// Leaves LogID null until SetLogMessage assigns one.
        /// </summary>
        public en_LogMessage() { }
        public en_LogMessage(string _interfaceID, string _workGroupID, string _workID,int _workState, string _workMessage)
        {
            this.LogID = Guid.NewGuid().ToString();
            this.interfaceID = _interfaceID;
            this.workGroupID = _workGroupID;
            this.workID = _workID;
            this.workState = _workState;
            this.workMessage = _workMessage;
        }
        /// <summary>
        /// 日志ID
        /// </summary>
        public string LogID { get; set; }
        /// <summary>
        /// 接口ID
        /// </summary>
        public string interfaceID { get; set; }
        /// <summary>
        /// 工作单元组ID
        /// </summary>
        public string workGroupID { get; set; }
        /// <summary>
        /// 工作单元ID
        /// </summary>
        public string workID { get; set; }
        /// <summary>
        /// 结束状态
        /// </summary>
        public int workState { get; set; }
        /// <summary>
        /// 工作单元信息
        /// </summary>
        public string workMessage { get; set; }
    }
}
