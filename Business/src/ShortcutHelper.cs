/*
 * Creates Windows .lnk shortcut files through the late-bound WScript.Shell COM object. One
 * overload takes every setting from the caller, and the other points a desktop shortcut at the
 * running program. Both get the shell object, ask it for a shortcut at a path, set the target,
 * arguments and working directory, then call Save to write the file.
 */
using System;
using System.IO;
using System.Reflection;

namespace Business
{
    /// <summary>
    /// 快捷方式工具
    /// </summary>
    public class ShortcutHelper
    {
        #region 创建快捷方式
        /// <summary>
        /// 创建快捷方式
        /// </summary>
        /// <param name="lnkFilePath">快捷方式路径（需带后缀，比如*.lnk）</param>
        /// <param name="targetPath">目标路径</param>
        /// <param name="workDir">工作目录</param>
        /// <param name="args">传递的参数（请将文件路径用双引号包含）</param>
        public static void CreateShortcut(string lnkFilePath, string targetPath, string workDir, string args = "")
        {
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));

            // CreateShortcut on the shell only returns an object describing the link; nothing
            // exists on disk until Save below.
            dynamic shortcut = shell.CreateShortcut(lnkFilePath);

            shortcut.TargetPath = targetPath;
            shortcut.Arguments = args;
            shortcut.WorkingDirectory = workDir;
            shortcut.Save();
        }
        #endregion

        #region 创建当前应用程序的快捷方式
        /// <summary>
        /// 创建当前应用程序的快捷方式
        /// </summary>
        /// <param name="lnkName">快捷方式名称</param>
        public static void CreateShortcut(string lnkName)
        {
            string lnkFullName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), $"{lnkName}.lnk");

            // An existing shortcut with the same name is left untouched, so repeated calls create
            // it only once.
            if (File.Exists(lnkFullName)) return;

            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));

            dynamic shortcut = shell.CreateShortcut(lnkFullName);

            shortcut.TargetPath = Assembly.GetEntryAssembly().Location;
            shortcut.Arguments = "";
            shortcut.WorkingDirectory = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            shortcut.Save();
        }
        #endregion
    }
}
