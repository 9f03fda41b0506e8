using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace TalriVia
{
   // One module of the loader's config. The loader hands it to the module's init_overlay as its
   // loader_callback_ptr, which the module hands back with each loader_output and
   // register_module_interface call.
   internal class LOADER_MODULE_INTERFACE
   {
      public string file_name;
      public string overlay_name;
      public string cmd_line;
      public Type overlay_type;
      public string description = "";
      public string version = "";
      public LOADER_MODULE_STATE state = LOADER_MODULE_STATE.Unknown;
      public bool load_failed;
      public StringBuilder output = new StringBuilder();
      public ServerOutputDelegate server_output;

      // The module's output: kept for the loader's log and passed on to the server.
      public void module_output(uint message_type, string message, uint param)
      {
         lock (output)
            output.Append(message);

         if (server_output != null)
            server_output(this, message_type, message, param);
      }
   }


   // Base of every overlay. An overlay has a public static FB_ERROR init_overlay(object
   // loader_callback_ptr, string cmd_line), which the loader calls to load it and again with "/U"
   // to unload it.
   public class LOADER_INTERFACE
   {
      // Interfaces registered by the loaded modules, by name, callable from any module:
      private static Dictionary<string, MethodInfo> module_interfaces = new Dictionary<string, MethodInfo>();

      // The sign-on text of a module: the name of its message class, the version and the text of
      // the message. A module whose messages are of the generic class is not known by it.
      public static string get_module_signon_message(FB_MSG_CLASSES msg_class, Enum msg)
      {
         uint msg_num = ((uint)msg_class << 16) | (Convert.ToUInt32(msg) & 0xFFFF);
         MESSAGE_DLL_RETURN mdr;
         FB_RESOURCE_MSG rmsg = FB_MSG.get_msg(msg_num, out mdr);

         string module_name = (msg_class == FB_MSG_CLASSES.GENERIC_MSG) ? "UNKNOWN MODULE" : msg_class.ToString();
         return module_name + ", Version " + typeof(LOADER_INTERFACE).Assembly.GetName().Version
                + ": " + ((rmsg != null) ? rmsg.brief_str : msg.ToString());
      }

      public static void loader_output(object loader_callback_ptr, uint message_type, string message)
      {
         loader_output(loader_callback_ptr, message_type, message, 0);
      }

      public static void loader_output(object loader_callback_ptr, uint message_type, string message, uint param)
      {
         LOADER_MODULE_INTERFACE lmi = loader_callback_ptr as LOADER_MODULE_INTERFACE;
         if (lmi != null)
            lmi.module_output(message_type, message, param);
         else
            Console.Write(message);     // not started by the loader
      }

      public static void loader_output(object loader_callback_ptr, uint message_type, FB_ERROR fb_error)
      {
         loader_output(loader_callback_ptr, message_type, fb_error, 0);
      }

      public static void loader_output(object loader_callback_ptr, uint message_type, FB_ERROR fb_error, uint param)
      {
         loader_output(loader_callback_ptr, message_type, fb_error.error_message + "\r\n", param);
         if (!String.IsNullOrEmpty(fb_error.detailed_error_message) && fb_error.detailed_error_message != fb_error.error_message)
            loader_output(loader_callback_ptr, message_type, fb_error.detailed_error_message + "\r\n", param);
      }

      // Registers the calling module's public static object method_name(object). 0 = success.
      public static int register_module_interface(object loader_callback_ptr, string method_name)
      {
         LOADER_MODULE_INTERFACE lmi = loader_callback_ptr as LOADER_MODULE_INTERFACE;
         if (lmi == null || lmi.overlay_type == null)
            return -1;

         MethodInfo mi = lmi.overlay_type.GetMethod(method_name, BindingFlags.Public | BindingFlags.Static,
                                                    null, new Type[] { typeof(object) }, null);
         lock (module_interfaces)
         {
            if (mi == null || module_interfaces.ContainsKey(method_name))
               return -1;
            module_interfaces.Add(method_name, mi);
         }
         return 0;
      }

      public static int unregister_module_interface(object loader_callback_ptr, string method_name)
      {
         lock (module_interfaces)
            return module_interfaces.Remove(method_name) ? 0 : -1;
      }

      // Calls the interface a module registered under that name; null when none is registered.
      public static object call_module_interface(string method_name, object request)
      {
         MethodInfo mi;
         lock (module_interfaces)
         {
            if (!module_interfaces.TryGetValue(method_name, out mi))
               return null;
         }
         try
         {
            return mi.Invoke(null, new object[] { request });
         }
         catch (TargetInvocationException e)
         {
            throw e.InnerException;
         }
      }
   }
}
