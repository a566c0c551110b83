/*
 * Maintains LZJ_GY_DepotStyle, the pairs of depot and style chosen for the e-commerce link, from
 * both directions. The depot side lists usable depots, then pages, deletes or bulk-adds the styles
 * of one depot. The style side lists usable styles, then pages, deletes or bulk-adds the depots of
 * one style. Bulk adds draw candidates from a per-user permission table in the powerdb database
 * and insert only missing pairs. Existing pairs are never removed by an add; removal goes through
 * the delete methods.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using System;
using System.Linq;

namespace CALNOTO.GyDataSync.DataAccess
{
    public class DALorratecGYDepotStyleSet
    {
        /// <summary>
        /// 查询有效授权店铺
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbArray SelGYDptList(DbBase db, CloudParamEntity p)
        {
            SqlBuilderEntity sqlp = new SqlBuilderEntity(db, p);
            // A depot is listed only if it is active (states 1), has ec_depot_set = 1 and a
            // non-empty ec_depotid, and its permission row allows both access and selection. The
            // name shown is f_name unless it is NULL or empty, in which case s_name is used.
            sqlp.Append($@"
SELECT
     a.depotid,
	 --ISNULL(a.f_name,a.s_name) AS f_name,
    (CASE WHEN ISNULL(a.f_name,'')!='' THEN A.f_name ELSE A.s_name END) AS f_name,
	 a.[ec_depotid] 
FROM  [dbo].[b_depot] a 
    INNER JOIN ##power@dpt pw ON a.id=pw.id
WHERE 
	 ISNULL(a.states,0)=1
	AND a.[ec_depot_set] = 1 
	AND ISNULL(a.[ec_depotid], '') != ''
	AND pw.access = 1 
	AND pw.selection = 1
ORDER BY a.depotid
");
            return sqlp.Query(new { });
        }

        /// <summary>
        /// 删除已选择款式列表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="begdate"></param>
        /// <param name="enddate"></param>
        /// <param name="depotid"></param>
        public void DelGYDptStyleList(DbBase db, string begdate, string enddate, string depotid)
        {
            // Removes every style pairing of the depot in one statement, whatever the dates.
            string sql = $@"DELETE FROM LZJ_GY_DepotStyle WHERE  depotid=@depotid;";
            db.Execute(sql, new { depotid= depotid });
        }

        /// <summary>
        /// 查询已选择款式列表(分页)
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="begdate"></param>
        /// <param name="enddate"></param>
        /// <param name="keywords"></param>
        /// <returns></returns>
        public DbPageTable SelGYDptStylePager(DbFactory db, DbPageTable pt, string begdate, string enddate, string depotid, string keywords)
        {
            // The inner joins hide pairs whose style is missing from b_style or from
            // LZJ_GY_ProductStyle.
            var sql = $@"
SELECT
     A.[depotid] ,
     b.[styleid] ,
     b.s_name AS stylename ,
     b.st_year ,
     b.st_month ,
     b.x_price,
     a.cr_name,
     convert(varchar(23),a.cr_date,120) AS cr_date
FROM [dbo].[LZJ_GY_DepotStyle] A
     INNER JOIN b_style b ON A.styleid = b.styleid
     INNER JOIN LZJ_GY_ProductStyle C ON A.styleid=C.styleid
where a.depotid=@depotid 
";
            if (!string.IsNullOrEmpty(keywords))
            {
                // The keyword stays a parameter and is matched as a substring of the style code or
                // style name.
                sql += $@" and (b.styleid like '%'+@keywords+'%' 
            or b.s_name like '%'+@keywords+'%' )";
            }
            pt.Sql = sql;
            // PrimaryKey gives the sort order PageQuery pages by.
            pt.PrimaryKey = "styleid asc";

            return db.PageQuery(pt, new { begdate = begdate, enddate = enddate, depotid = depotid, keywords = keywords });
        }

        /// <summary>
        /// 删除店铺已选的单个款式
        /// </summary>
        /// <param name="db"></param>
        /// <param name="depotid"></param>
        /// <param name="styleid"></param>
        public void GYDptStyleDelByOne(DbBase db, string depotid, string styleid)
        {
            var sql = $@"DELETE FROM [LZJ_GY_DepotStyle] WHERE depotid=@depotid and styleid=@styleid ";
            db.Execute(sql, new { depotid = depotid, styleid = styleid });
        }

        /// <summary>
        /// 根据当前用户的款式权限，向已选表批量新增数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="powerdb"></param>
        /// <param name="userid"></param>
        /// <param name="begdate"></param>
        /// <param name="enddate"></param>
        /// <param name="depotid"></param>
        public void GYDptStyleAdd(DbBase db, string powerdb, string userid, string begdate, string enddate, string depotid)
        {
            // The user id is placed inside brackets with each ] doubled, so it stays part of a
            // single table name. For example, "a]b" becomes [power_stya]]b]. A null userid yields
            // [power_sty].
            var powertable = "[power_sty" + (userid ?? "").Replace("]", "]]") + "]";
            // The MERGE has no matched branch, so repeating the add inserts only styles not yet
            // paired with the depot and leaves existing rows unchanged. Only styles that have a
            // LZJ_GY_ProductStyle row and are marked access and selection are inserted.
            var sql = $@"

--更新已选择的款式
MERGE INTO LZJ_GY_DepotStyle AS t
USING
(
    select 
        @depotid as depotid,
        b.[styleid]
    from {powerdb}.dbo.{powertable} as power
    INNER JOIN b_style b on power.id=b.id
    INNER JOIN LZJ_GY_ProductStyle C ON B.styleid=C.styleid
    where power.access = 1 and power.selection=1
) AS s ON (t.depotid=s.depotid and t.styleid=s.styleid)
WHEN NOT MATCHED THEN INSERT(depotid,styleid,cr_name)
VALUES(s.depotid,s.styleid,@userid);
";

            db.Execute(sql, new { begdate = begdate, enddate = enddate, depotid = depotid, userid = userid });
        }

        /// <summary>
        /// 查询有效授权款式
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbArray SelGYStyList(DbBase db, CloudParamEntity p)
        {
            SqlBuilderEntity sqlp = new SqlBuilderEntity(db, p);
            // A style is listed only if it is active, has st_ec1 = 1, and is allowed for both
            // access and selection.
            sqlp.Append($@"
SELECT
         b.[styleid] ,
         b.s_name AS stylename ,
         b.st_year ,
         b.st_month ,
         b.x_price
FROM     b_style b
         INNER JOIN ##power@sty pw ON b.id = pw.id
WHERE    ISNULL(b.states, 0) = 1 
AND ISNULL(b.st_ec1, 0) = 1 
AND pw.access = 1 
AND pw.selection = 1
ORDER BY b.[styleid]
");
            return sqlp.Query(new { });
        }

        /// <summary>
        /// 删除已选择某个款式的店铺
        /// </summary>
        /// <param name="db"></param>
        /// <param name="begdate"></param>
        /// <param name="enddate"></param>
        public void DelGYStyleDptList(DbBase db, string begdate, string enddate, string styleid)
        {
            // Removes every depot pairing of the style, whatever the dates.
            var sql = $@"DELETE FROM LZJ_GY_DepotStyle WHERE  styleid=@styleid;";
            db.Execute(sql,new { styleid= styleid  });
        }

        /// <summary>
        /// 查询已选择某个款式的店铺(分页)
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="begdate"></param>
        /// <param name="enddate"></param>
        /// <param name="styleid"></param>
        /// <param name="keywords"></param>
        /// <returns></returns>
        public DbPageTable SelGYStyleDptPager(DbFactory db, DbPageTable pt, string begdate, string enddate, string styleid, string keywords)
        {
            // Pairs whose depot code has no b_depot row are dropped by the inner join. Names
            // follow the same f_name-else-s_name rule as SelGYDptList.
            var sql = $@"
SELECT
      B.depotid ,
      --ISNULL(B.f_name, B.s_name) AS f_name ,
     (CASE WHEN ISNULL(B.f_name,'')!='' THEN B.f_name ELSE B.s_name END) AS f_name,
      B.[ec_depotid]
FROM  LZJ_GY_DepotStyle A
      INNER JOIN dbo.b_depot B ON A.depotid = B.depotid
WHERE A.styleid =@styleid 
";
            if (!string.IsNullOrEmpty(keywords))
            {
                sql += $@" and (b.depotid like '%'+@keywords+'%' 
            or  ISNULL(B.f_name, B.s_name) like '%'+@keywords+'%' )";
            }
            pt.Sql = sql;
            pt.PrimaryKey = "depotid asc";

            return db.PageQuery(pt, new { begdate = begdate, enddate = enddate, styleid = styleid, keywords = keywords });
        }

        /// <summary>
        /// 根据当前用户的店铺权限，批量新增数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="powerdb"></param>
        /// <param name="userid"></param>
        /// <param name="begdate"></param>
        /// <param name="enddate"></param>
        /// <param name="styleid"></param>
        public void GYStyleDptAdd(DbBase db, string powerdb, string userid, string begdate, string enddate, string styleid)
        {
            // Same bracket escaping as in GYDptStyleAdd, applied to the per-user depot permission
            // table.
            var powertable = "[power_dpt" + (userid ?? "").Replace("]", "]]") + "]";
            // Only depots that pass the same checks as SelGYDptList (active, ec_depot_set = 1,
            // non-empty ec_depotid, access and selection) are paired with the style. Existing
            // pairs are left unchanged.
            var sql = $@"
--更新已选择的店铺
MERGE INTO LZJ_GY_DepotStyle AS t
USING
(
    select 
        @styleid as styleid,
        b.[depotid]
    from {powerdb}.dbo.{powertable} as power
    INNER JOIN b_depot b on power.id=b.id
    where power.access = 1 and power.selection=1
        and ISNULL(b.states, 0) = 1 
        AND ISNULL(b.ec_depot_set, 0) = 1 
        AND ISNULL(b.[ec_depotid], '') != ''
) AS s ON (t.depotid=s.depotid and t.styleid=s.styleid)
WHEN NOT MATCHED THEN INSERT(depotid,styleid,cr_name)
VALUES(s.depotid,s.styleid,@userid);
";
            db.Execute(sql, new { begdate = begdate, enddate = enddate, styleid = styleid, userid = userid });
        }
    }
}
