/*
 * Exposes the local database to JavaScript callers as static methods, and each one runs inside
 * PerformAction so that failures come back as error results. Every call resolves ILocalDatabase
 * from the Ninject kernel again. The transaction and query methods first require HasConnection and
 * otherwise throw, which turns into an error result. After a commit, or after a non-query run
 * outside a transaction, the working database file is copied over the local database file under
 * the shared lockObject. The copy happens only when the current working folder equals the
 * application data folder. SetWorkingDatabaseFilePath can change that working folder and
 * reinitialise the database.
 */
using Ninject;
using BelnoTra.Hybrid;
using BelnoTra.Hybrid.Essentials;
using BelnoTra.Hybrid.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using CalnoMex.Shell;

namespace CalnoMex.Shell.JavascriptService
{
    public class LocalDatabaseService: BaseJavascriptService
    {
        /// <summary>
        /// This is computed once, at type initialisation, from the environment name. It is the
        /// folder against which WORKING_LOCAL_DATA_PATH is compared to decide whether to copy the
        /// file.
        /// </summary>
        public static string WORKING_DATABASE_PATH = ImplementationKernel.Kernel.Get<IFileSystem>().GetApplicationDataFolder(EnvironmentVariables.EnvironmentName);
        /// <summary>
        /// Serialises the file copies done by CommitTransaction and ExecuteNonQuery, so two callers
        /// never overwrite the local file at the same time.
        /// </summary>
        public static object lockObject = new object();

        /// <summary>
        /// Accepts either a file or a folder. For example, an existing file inside some folder
        /// selects that folder, and the file's own name does not matter. A path that exists as
        /// neither keeps the current working folder. In that case the result is still true, and the
        /// database is reinitialised, if that folder already holds the database file.
        /// </summary>
        public static JavascriptServiceResult<bool> SetWorkingDatabaseFilePath(string filePath)
        {
            return BaseJavascriptService.PerformAction(() => 
            {
                 var isFile = File.Exists(filePath);
                 var isFolder = Directory.Exists(filePath);

                 var result = false;
                 var workingFolder = Constants.WORKING_LOCAL_DATA_PATH;
                 
                 if (isFile)
                 {
                    workingFolder = Path.GetDirectoryName(filePath);
                 }
                 else if (isFolder){
                    workingFolder = filePath;
                 }

                 // The folder is taken and the database reopened only if the expected file exists
                 // there; otherwise false is returned and the folder and connection are untouched.
                 if(File.Exists(Path.Combine(workingFolder, Constants.LOCAL_DATABASE_NAME)))
                 {
                    // The folder must be set before ReInitInstance so the reinitialised database
                    // opens from the new location.
                    Constants.WORKING_LOCAL_DATA_PATH = workingFolder;
                    ImplementationKernel.Kernel.Get<ILocalDatabase>().ReInitInstance();
                    result = true;
                 }

                 return ReturnResult(result);  
            });
        }

        /// <summary>
        /// Unlike the query methods, this does not check HasConnection first.
        /// </summary>
        public static JavascriptServiceResult<bool> Disconnect()
        {
            return BaseJavascriptService.PerformAction(() =>
            {
                ImplementationKernel.Kernel.Get<ILocalDatabase>().Disconnect();

                return ReturnResult(true);
            });
        }

        public static JavascriptServiceResult<string> GetWorkingDatabaseFilePath()
        {
            return BaseJavascriptService.PerformAction(() =>
            {
                // Returns the working folder value, which SetWorkingDatabaseFilePath only ever
                // sets to a folder, not to a file.
                return ReturnResult(Constants.WORKING_LOCAL_DATA_PATH);
            });
        }

        public static JavascriptServiceResult<int> GetDatabaseVersion()
        {
            return BaseJavascriptService.PerformAction(() =>
            {
                return ReturnResult(ImplementationKernel.Kernel.Get<ILocalDatabase>().GetDatabaseVersion());
            });
        }

        #region Transaction Methods
        public static JavascriptServiceResult<bool> BeginTransaction()
        {
            return BaseJavascriptService.PerformAction(() =>
            {
                if (ImplementationKernel.Kernel.Get<ILocalDatabase>().HasConnection())
                {
                    ImplementationKernel.Kernel.Get<ILocalDatabase>().BeginTransaction();

                    return ReturnResult(true);
                }

                // The message of this exception becomes ErrorMessage through ReturnError in
                // PerformAction.
                throw new Exception("Database connection does not exists!");
            });
        }

        public static JavascriptServiceResult<bool> CommitTransaction()
        {
            return BaseJavascriptService.PerformAction(() =>
            {
                if (ImplementationKernel.Kernel.Get<ILocalDatabase>().HasConnection())
                {
                    // Committing comes before the copy, so the copied file already holds the
                    // committed changes.
                    ImplementationKernel.Kernel.Get<ILocalDatabase>().CommitTransaction();

                    // The comparison ignores letter case, so two paths that differ only in case
                    // count as the same folder. File.Copy overwrites the existing local file.
                    lock (lockObject)
                    {
                        //copy working local database to correct folder
                        if (string.Compare(WORKING_DATABASE_PATH, Constants.WORKING_LOCAL_DATA_PATH, true) == 0)
                        {
                            File.Copy(ShellHelper.WORKING_DB_FILE_PATH, ShellHelper.LOCAL_DB_FILE_PATH, true);
                        }
                    }


                    return ReturnResult(true);
                }

                throw new Exception("Database connection does not exists!");
            });
        }

        public static JavascriptServiceResult<bool> RollbackTransaction()
        {
            return BaseJavascriptService.PerformAction(() =>
            {
                if (ImplementationKernel.Kernel.Get<ILocalDatabase>().HasConnection())
                {
                    ImplementationKernel.Kernel.Get<ILocalDatabase>().RollbackTransaction();

                    return ReturnResult(true);
                }

                throw new Exception("Database connection does not exists!");
            });
        }
        #endregion

        #region Query Methods
        public static JavascriptServiceResult<int> ExecuteNonQuery(QueryObject query)
        {
            return BaseJavascriptService.PerformAction(() =>
            {
                if (ImplementationKernel.Kernel.Get<ILocalDatabase>().HasConnection())
                {
                    var result = ImplementationKernel.Kernel.Get<ILocalDatabase>().ExecuteNonQuery(query);

                    // Inside a transaction the copy waits for CommitTransaction.
                    // RollbackTransaction copies nothing, so rolled-back changes never reach the
                    // local file.
                    if (!ImplementationKernel.Kernel.Get<ILocalDatabase>().HasTransaction())
                    {
                        lock (lockObject)
                        {
                            if (string.Compare(WORKING_DATABASE_PATH, Constants.WORKING_LOCAL_DATA_PATH, true) == 0)
                            {
                                File.Copy(ShellHelper.WORKING_DB_FILE_PATH, ShellHelper.LOCAL_DB_FILE_PATH, true);
                            }
                        }
                    }


                    return ReturnResult(result);
                }

                throw new Exception("Database connection does not exists!");
            });
        }

        public static JavascriptServiceResult<object> ExecuteScalar(QueryObject query)
        {
            return BaseJavascriptService.PerformAction(() =>
            {
                if (ImplementationKernel.Kernel.Get<ILocalDatabase>().HasConnection())
                {
                    // The explicit object type argument makes the result type match the declared
                    // JavascriptServiceResult<object>.
                    return ReturnResult<object>(ImplementationKernel.Kernel.Get<ILocalDatabase>().ExecuteScalar(query));
                }

                throw new Exception("Database connection does not exists!");
            });
        }

        public static JavascriptServiceResult<List<object>> GetList(QueryObject query)
        {
            return BaseJavascriptService.PerformAction(() =>
            {

                if (ImplementationKernel.Kernel.Get<ILocalDatabase>().HasConnection())
                {
                    var list = ImplementationKernel.Kernel.Get<ILocalDatabase>().GetList(query);
                    return ReturnResult(list);
                }

                throw new Exception("Database connection does not exists!");

            });
        }

        public static JavascriptServiceResult<object> GetOne(QueryObject query)
        {
            return BaseJavascriptService.PerformAction(() =>
            {
                if (ImplementationKernel.Kernel.Get<ILocalDatabase>().HasConnection())
                {
                    var data = ImplementationKernel.Kernel.Get<ILocalDatabase>().GetOne(query);
                    // This is built directly rather than through ReturnResult, so it never carries
                    // new tokens and leaves HasNewAccessToken as it was.
                    return new JavascriptServiceResult<object>() { IsSuccess = true, Data = data };
                }

                throw new Exception("Database connection does not exists!");
            });
        }
        #endregion
    }
}
