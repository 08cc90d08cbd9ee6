using PelteTor.DataDef;
using PelteTor.Service;

namespace Pelbenor.Components.Core;

/// <summary>
/// A named table of a given type that can return its current data and apply updates.
/// </summary>
public interface IPelbenorTableData
{
    TableType TableType { get; set; }

    string Name { get; set; }

    #region 请求 接收服务 焦点表格数据
    TableData GetTable();

    #endregion

    #region 请求 接收服务 更新表格数据
    /// <summary>
    /// 更新表格
    /// </summary>
    /// <param name="datas"></param>
    /// <param name="guid"></param>
    /// <param name="sortName"></param>
    /// <param name="dptype"></param>
    /// <returns></returns>
    TableData UpdateTable(TableData datas, string guid, string sortName, DataProcessType? dptype);
    #endregion 

}


/// <summary>
/// Gets or posts data using an options string, with generic request and result types.
/// </summary>
public interface IPelbenorDataPipeService
{
    /// <summary>
    /// 获取数据
    /// </summary>
    /// <param name="strOptions">操作URL选项</param>
    /// <param name="cancellationToken">中途停止标记</param> 
    Task<TValue> GetDataAsync<TValue>(string strOptions, CancellationToken cancellationToken);

    /// <summary>
    /// 仅推送数据
    /// </summary>
    Task<TReturn> PostDataAsync<TValue, TReturn>(string strOptions, TValue value, CancellationToken cancellationToken);
}
