/*
 * Installs, removes, starts, stops and queries Windows services. Install and UnInstall call the
 * service control manager in advapi32 through P/Invoke: they open a manager handle, then a service
 * handle, and close each before returning. The other methods use ServiceController, enumerating
 * all services and matching the given string against each DisplayName. UnInstall uses IsStart and
 * Stop to halt a running service before deleting it. Outcomes are reported as bool, or as null
 * from GetServiceByName.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace Community
{
    public static class WinService
     {
        /// <summary>
        /// 服务管理对象
        /// </summary>

        [DllImport("advapi32.dll")]
        public static extern IntPtr OpenSCManager(string lpMachineName, string lpSCDB, int dwDesiredAccess);

        /// <summary>
        /// Returns a zero handle on failure, for example when a service with that name already
        /// exists; Install checks for that.
        /// </summary>
        [DllImport("advapi32.dll")]
        public static extern IntPtr CreateService(IntPtr SC_HANDLE, string lpSvcName, string lpDisplayName, int dwDesiredAccess, int dwServiceType, int dwStartType, int dwErrorControl, string lpPathName, string lpLoadOrderGroup, int lpdwTagId, string lpDependencies, string lpServiceStartName, string lpPassword);

        [DllImport("advapi32.dll")]
        public static extern void CloseServiceHandle(IntPtr SCHANDLE);

        /// <summary>
        /// Like DeleteService, returns nonzero on success and zero on failure, as Win32 BOOL
        /// results do.
        /// </summary>
        [DllImport("advapi32.dll")]
        public static extern int StartService(IntPtr SVHANDLE, int dwNumServiceArgs, string lpServiceArgVectors);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern IntPtr OpenService(IntPtr SCHANDLE, string lpSvcName, int dwDesiredAccess);

        /// <summary>
        /// Marks the service for deletion; Windows removes it once it is no longer running and all
        /// handles to it are closed.
        /// </summary>
        [DllImport("advapi32.dll")]
        public static extern int DeleteService(IntPtr SVHANDLE);

        [DllImport("kernel32.dll")]
        public static extern int GetLastError();

        /// <summary>
        /// 安装并启动服务
        /// </summary>
        /// <param name="pServicePath">服务程序路径</param>
        /// <param name="pServiceName">服务名称</param>
        /// <param name="pServiceDispName">服务显示名称</param>
        public static bool Install(string pServicePath, string pServiceName, string pServiceDispName)
        {
            int SC_MANAGER_CREATE_SERVICE = 0x0002;
            int SERVICE_WIN32_OWN_PROCESS = 0x00000010;
            int SERVICE_ERROR_NORMAL = 0x00000001;
            int STANDARD_RIGHTS_REQUIRED = 0x000F0000;
            int SERVICE_QUERY_CONFIG = 0x0001;
            int SERVICE_CHANGE_CONFIG = 0x0002;
            int SERVICE_QUERY_STATUS = 0x0004;
            int SERVICE_ENUMERATE_DEPENDENTS = 0x0008;
            int SERVICE_START = 0x0010;
            int SERVICE_STOP = 0x0020;
            int SERVICE_PAUSE_CONTINUE = 0x0040;
            int SERVICE_INTERROGATE = 0x0080;
            int SERVICE_USER_DEFINED_CONTROL = 0x0100;
            // ORing the rights above gives 0xF0000 | 0x1FF = 0xF01FF, full control over the
            // created service.
            int SERVICE_ALL_ACCESS = (STANDARD_RIGHTS_REQUIRED | SERVICE_QUERY_CONFIG | SERVICE_CHANGE_CONFIG | SERVICE_QUERY_STATUS | SERVICE_ENUMERATE_DEPENDENTS | SERVICE_START | SERVICE_STOP | SERVICE_PAUSE_CONTINUE | SERVICE_INTERROGATE | SERVICE_USER_DEFINED_CONTROL);
            int SERVICE_DEMAND_START = 0x00000002;

            try
            {
                //打开服务控制管理器 
                IntPtr mScManagerIntPtr = OpenSCManager(null, null, SC_MANAGER_CREATE_SERVICE);
                // A zero handle means the manager could not be opened; there is then nothing to
                // close, and the method returns false.
                if (mScManagerIntPtr.ToInt32() != 0)
                {
                    //创建服务 
                    IntPtr mSvHandIntPtr = CreateService(mScManagerIntPtr, pServiceName, pServiceDispName, SERVICE_ALL_ACCESS, SERVICE_WIN32_OWN_PROCESS, SERVICE_DEMAND_START, SERVICE_ERROR_NORMAL, pServicePath, null, 0, null, null, null);

                    // Demand start and the own-process type mean the service runs in its own
                    // process and starts only when asked, as StartService does next; the null
                    // account makes it run as LocalSystem.
                    if (mSvHandIntPtr.ToInt32() == 0)
                    {
                        CloseServiceHandle(mScManagerIntPtr);                      
                        return false;
                    }
                    //启动服务                    
                    int mStartRsult = StartService(mSvHandIntPtr, 0, null);
                    // The service handle is closed before the start result is checked, so every
                    // return path below has only the manager handle left to close.
                    CloseServiceHandle(mSvHandIntPtr);
                    // The service is already registered at this point, so false here means it was
                    // installed but did not start.
                    if (mStartRsult == 0)
                    {
                        CloseServiceHandle(mScManagerIntPtr);
                        return false;
                    }
                    CloseServiceHandle(mScManagerIntPtr);
                    return true;
                }

                return false;

            }
            catch (Exception)
            {

                // Any exception is reported only as false.
                return false;
            }
        }
        /// <summary>
        /// Stops the service if it is running, opens it with the access mask held in delete and
        /// asks the manager to delete it; returns true only when DeleteService succeeds. IsStart
        /// and Stop match pServiceName against DisplayName, while OpenService looks it up by
        /// service name.
        /// </summary>
        public static bool UnInstall(string pServiceName)
        {
            //如果服务正在运行,则先停止.
            if (IsStart(pServiceName)) Stop(pServiceName);

            int GENERIC_WRITE = 0x40000000;
            IntPtr intptrSCHANDLE = OpenSCManager(null, null, GENERIC_WRITE);
            if (intptrSCHANDLE.ToInt32() != 0)
            {
                int delete = 65536;
                IntPtr shIntPtr = OpenService(intptrSCHANDLE, pServiceName, delete);
                if (shIntPtr.ToInt32() != 0)
                {
                    //删除服务
                    int iDelRet = DeleteService(shIntPtr);
                    CloseServiceHandle(shIntPtr);
                    if (iDelRet != 0)
                    {
                        CloseServiceHandle(intptrSCHANDLE); //关闭服务句柄 
                        return true;
                    }
                    CloseServiceHandle(intptrSCHANDLE);
                    return false;
                }
                CloseServiceHandle(intptrSCHANDLE);
                return false;
            }
            return false;
        }
        /// <summary>
        /// 指定名字来停止服务
        /// </summary>
        /// <param name="serviceName">指定名字</param>
        /// <returns>true 停止成功 false 停止失败</returns>
        public static bool Stop(string serviceName)
        {
            // Returns false when no service has a matching display name; the first match decides
            // the result.
            ServiceController[] services = ServiceController.GetServices();
            foreach (ServiceController s in services)
            {
                if (s.DisplayName == serviceName)
                {
                    try
                    {
                        // An already stopped service returns true at once, and a pending stop is
                        // only waited on. WaitForStatus throws if 40 seconds pass first, and the
                        // catch turns that into false.
                        if (s.Status != ServiceControllerStatus.Stopped && s.Status != ServiceControllerStatus.StopPending) s.Stop();
                        s.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(40));
                        return true;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// 指定名字来启动服务
        /// </summary>
        /// <param name="serviceName">指定名字</param>
        /// <returns>true 启动成功 false 启动失败</returns>
        public static bool Start(string serviceName)
        {
            ServiceController[] services = ServiceController.GetServices();
            foreach (ServiceController s in services)
            {
                if (s.DisplayName == serviceName)
                {
                    try
                    {
                        // Mirrors Stop: a running or starting service is not started again, and
                        // running past the 40-second wait returns false.
                        if (s.Status != ServiceControllerStatus.Running && s.Status != ServiceControllerStatus.StartPending) s.Start();
                        s.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(40));
                        return true;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// 判断指定服务名的服务是否是开始状态
        /// </summary>
        /// <param name="serviceName">指定服务名称</param>
        /// <returns></returns>
        public static bool IsStart(string serviceName)
        {
            ServiceController[] services = ServiceController.GetServices();
            foreach (ServiceController s in services)
            {
                // Only Running counts; a StartPending or Paused service gives false, as does a
                // name that matches nothing.
                if (s.DisplayName == serviceName) return s.Status == ServiceControllerStatus.Running;
            }
            return false;
        }
        /// <summary>
        /// 判断指定服务名的服务是否是停止状态
        /// </summary>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        public static bool IsStop(string serviceName)
        {
            ServiceController[] services = ServiceController.GetServices();
            foreach (ServiceController s in services)
            {
                if (s.DisplayName == serviceName) return s.Status == ServiceControllerStatus.Stopped;
            }
            // Unknown names also give false here, so false from IsStop does not mean the service
            // exists and is running.
            return false;
        }
        /// <summary>
        /// 判断指定服务名的服务是否创建
        /// </summary>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        public static bool Exists(string serviceName)
        {
            ServiceController[] services = ServiceController.GetServices();
            foreach (ServiceController s in services)
            {
                // Compares DisplayName, which for services made by Install is pServiceDispName,
                // not pServiceName.
                if (s.DisplayName == serviceName) return true;
            }
            return false;
        }
        /// <summary>
        /// 根据服务名获取服务对象
        /// </summary>
        /// <param name="serviceName">服务对象名称</param>
        /// <returns></returns>
        public static ServiceController GetServiceByName(string serviceName)
        {
            ServiceController[] services = ServiceController.GetServices();
            foreach (ServiceController s in services)
            {
                if (s.DisplayName == serviceName) return s;
            }
            // Null means no service has this display name, so callers must check before use.
            return null;
        }
    }
}
