/*
 * Deletes an account's cached plan JSON files and reports how many were removed. Each public
 * method picks a plan-type subfolder under the path from CefSharpService.GetAccountCachePath, then
 * hands it to DeleteCacheFiles.
 */
using System;
using System.IO;

namespace PelneFen.Services
{
    /// <summary>
    /// 标准计划缓存辅助类 - 提供缓存失效功能
    /// </summary>
    public static class PlanCacheHelper
    {
        /// <summary>
        /// 使人群定向计划缓存失效
        /// </summary>
        /// <param name="accountId">账户ID</param>
        /// <param name="reason">失效原因</param>
        public static int InvalidateDisplayPlanCache(string accountId, string reason = "")
        {
            // Audience-targeting plans are cached in the "displayPlans" subfolder.
            string cacheDir = Path.Combine(CefSharpService.GetAccountCachePath(accountId), "displayPlans");
            return DeleteCacheFiles(cacheDir, "人群定向");
        }

        /// <summary>
        /// 使标准/智能计划缓存失效
        /// </summary>
        /// <param name="accountId">账户ID</param>
        /// <param name="reason">失效原因</param>
        public static int InvalidateStandardPlanCache(string accountId, string reason = "")
        {
            string cacheDir = Path.Combine(CefSharpService.GetAccountCachePath(accountId), "plans");
            return DeleteCacheFiles(cacheDir, "标准/智能");
        }

        /// <summary>
        /// 删除缓存目录下的所有JSON文件
        /// </summary>
        private static int DeleteCacheFiles(string cacheDir, string cacheType)
        {
            // A missing folder returns 0 and is not created.
            if (!Directory.Exists(cacheDir))
                return 0;

            int deletedCount = 0;
            try
            {
                // Only *.json files directly in the folder are removed; subfolders are left as
                // they are.
                var files = Directory.GetFiles(cacheDir, "*.json");
                foreach (var file in files)
                {
                    // A failed delete is skipped so that the remaining files are still tried, and
                    // it is not counted.
                    try
                    {
                        File.Delete(file);
                        deletedCount++;
                    }
                    catch (Exception)
                    {
                        // 删除文件失败，静默忽略
                    }
                }
            }
            catch (Exception)
            {
                // 枚举目录文件失败，静默忽略
            }
            // The count covers only files actually deleted, and it is 0 if listing the folder
            // failed.
            return deletedCount;
        }
    }
}
