/*
 * Provides the base for a page that lists devices and device profiles. Subclasses draw the page
 * through the abstract methods, and the public wrappers send each drawing call through
 * ProgramManager.MainHandler.Run. ChangeToDeviceProfile copies a profile's delay and call settings
 * onto every known device before the page is told about the change. The profile actions activate,
 * save and delete use the ProgramManager.WebService Begin/End pattern. Each Begin call is preceded
 * by HideLoadingBar(), and its Completed callback parses the JSON reply, shows a localized error
 * when the reply carries "error", and calls HideLoadingBar(true) in a finally block. Only an
 * activation reply changes local state, through ActivateDeviceProfile.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Json;
using GarneMex.Devices;
using GarneMex.Queues;

namespace GarneMex.Pages
{
    public abstract class PageDevices
    {
        public abstract void InitAbstract();
        /// <summary>
        /// The subclass's setup goes in InitAbstract; callers use this public entry point.
        /// </summary>
        public void Init()
        {
            InitAbstract();
        }

        public abstract void AddDeviceAbstract(Device dev);
        public abstract void RemoveDeviceAbstract(Device dev);
        public abstract void AddDeviceProfileAbstract(DeviceProfile dp);
        public abstract void RemoveDeviceProfileAbstract(DeviceProfile dp);
        public abstract void ClearAllDevicesAbstract();
        public abstract void ClearAllDeviceProfilesAbstract();
        public abstract void ChangeToDeviceProfileAbstract(DeviceProfile dp);
        public abstract void ShowNewProfileInput(bool show);
        public abstract void UpdateDeviceProfileQueueMappingsAbstract(Dictionary<Queue, DeviceProfile> mappings);
        public abstract void ShowNewProfileQueueMapping(bool show);

        /// <summary>
        /// Does not call AddDeviceAbstract directly but queues it on MainHandler.Run, so the
        /// subclass code runs wherever that handler runs delegates. The five wrappers below follow
        /// the same pattern.
        /// </summary>
        public void AddDevice(Device dev)
        {
            ProgramManager.MainHandler.Run(delegate
            {
                AddDeviceAbstract(dev);
            });
        }

        public void RemoveDevice(Device dev)
        {
            ProgramManager.MainHandler.Run(delegate
            {
                RemoveDeviceAbstract(dev);
            });
        }

        public void ClearAllDevices()
        {
            ProgramManager.MainHandler.Run(delegate
            {
                ClearAllDevicesAbstract();
            });
        }

        public void AddDeviceProfile(DeviceProfile dp)
        {
            ProgramManager.MainHandler.Run(delegate
            {
                AddDeviceProfileAbstract(dp);
            });
        }

        public void RemoveDeviceProfile(DeviceProfile dp)
        {
            ProgramManager.MainHandler.Run(delegate
            {
                RemoveDeviceProfileAbstract(dp);
            });
        }

        public void ClearAllDeviceProfiles()
        {
            ProgramManager.MainHandler.Run(delegate
            {
                ClearAllDeviceProfilesAbstract();
            });
        }

        /// <summary>
        /// Device fields are changed right away on the calling thread, and only the page update at
        /// the end goes through MainHandler.Run. The type test uses GetType() == typeof, an exact
        /// match, so a class derived from DeviceCustomProfile would take the plain-profile branch.
        /// </summary>
        public void ChangeToDeviceProfile(DeviceProfile dp)
        {
            if (dp.GetType() == typeof(DeviceCustomProfile)) {
                DeviceCustomProfile dcp = (DeviceCustomProfile)dp;
                // ToList copies the device collection first, so the loop walks a fixed list even
                // if DeviceHandler.Devices changes meanwhile.
                foreach (Device dev in ProgramManager.DeviceHandler.Devices.ToList()) {
                    // A custom profile is applied in two passes. First the fallback profile sets
                    // values for every device whose TypeInProfiles matches. Then the custom
                    // settings overwrite them for matching devices, so a device with no custom
                    // entry keeps the fallback values. If several settings match one device, the
                    // last one in the list wins.
                    foreach (DeviceSetting ds in dcp.DeviceProfileFallback.DeviceSettings) {
                        if (dev.TypeInProfiles == ds.DeviceType) {
                            dev.Delay = ds.Delay;
                            dev.ReceiveCalls = ds.ReceiveCalls;
                        }
                    }
                    foreach (DeviceSetting ds in dcp.DeviceSettings) {
                        if (ds.GetType() == typeof(DeviceCustomSetting)) {
                            DeviceCustomSetting dcs = (DeviceCustomSetting)ds;
                            // Unlike the fallback pass, a custom setting targets one device by
                            // both Type and Id, not by TypeInProfiles.
                            if (dev.Type == dcs.DeviceType && dev.Id == dcs.DeviceId) {
                                dev.Delay = dcs.Delay;
                                dev.ReceiveCalls = dcs.ReceiveCalls;
                            }
                        } else {
                            Console.WriteLine("Custom profile device setting was not of type DeviceCustomSetting. Should not happen!");
                        }
                    }
                    // Runs once per device, after both passes, so it sees the final Delay and
                    // ReceiveCalls.
                    dev.UpdateInfo();
                }
            } else {
                foreach (Device dev in ProgramManager.DeviceHandler.Devices.ToList()) {
                    // A plain profile matches by TypeInProfiles only. A device with no matching
                    // setting keeps its current values.
                    foreach (DeviceSetting ds in dp.DeviceSettings) {
                        if (dev.TypeInProfiles == ds.DeviceType) {
                            dev.Delay = ds.Delay;
                            dev.ReceiveCalls = ds.ReceiveCalls;
                        }
                    }
                    dev.UpdateInfo();
                }
            }

            // The page is told about the switch only after every device has been updated.
            ProgramManager.MainHandler.Run(delegate
            {
                ChangeToDeviceProfileAbstract(dp);
            });
        }

        /// <summary>
        /// Handles the reply to SetDeviceProfile. An object with "error" shows the
        /// failed_to_activate_profile message. An object with "data" marks that profile id as
        /// active. Any other reply, a null reply or a non-object reply does nothing. Exceptions are
        /// reported, and the loading bar is hidden in every case.
        /// </summary>
        public void activate_device_profileCompleted(IAsyncResult ar)
        {
            try
            {
                Console.WriteLine("activate_device_profileCompleted");
                string response = ProgramManager.WebService.Endactivate_device_profile(ar);
                if (response != null)
                {
                    Console.WriteLine(response);
                    JsonValue _arrivedJsonValue = JsonValue.Parse(response);
                    if (_arrivedJsonValue.JsonType == JsonType.Object)
                    {
                        if (_arrivedJsonValue.ContainsKey("error"))
                        {
                            string error = ProgramManager.ParseJsonValue(_arrivedJsonValue["error"]);
                            Console.WriteLine(error);
                            ProgramManager.MainHandler.ShowErrorMessage(ProgramManager.MainHandler.GetStringByKeyName("failed_to_activate_profile"), error);
                        }
                        else if (_arrivedJsonValue.ContainsKey("data"))
                        {
                            Console.WriteLine(_arrivedJsonValue.ToString());
                            Console.WriteLine(ProgramManager.ParseJsonValue(_arrivedJsonValue["data"]));
                            // The local active profile changes only here, after the server has
                            // confirmed with the profile id in "data".
                            ActivateDeviceProfile(ProgramManager.ParseJsonValue(_arrivedJsonValue["data"]));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("activate_device_profileCompleted", ex, true);
            }
            finally
            {
                ProgramManager.MainHandler.HideLoadingBar(true);
            }
        }
        /// <summary>
        /// Asks the server to activate the profile for ProgramManager.Extension. Devices and the
        /// page are not changed here; that happens when the reply arrives in
        /// activate_device_profileCompleted.
        /// </summary>
        public void SetDeviceProfile(DeviceProfile dp)
        {
            ProgramManager.MainHandler.HideLoadingBar();
            ProgramManager.WebService.Beginactivate_device_profile(
                    ProgramManager.Extension,
                    dp.Id,
                    new AsyncCallback(activate_device_profileCompleted),
                    null
            );
        }

        /// <summary>
        /// Only errors from the create call are acted on; a successful reply is logged and
        /// otherwise ignored.
        /// </summary>
        public void create_device_profileCompleted(IAsyncResult ar)
        {
            try
            {
                Console.WriteLine("create_device_profileCompleted");
                string response = ProgramManager.WebService.Endcreate_device_profile(ar);
                if (response != null)
                {
                    Console.WriteLine(response);
                    JsonValue _arrivedJsonValue = JsonValue.Parse(response);
                    if (_arrivedJsonValue.JsonType == JsonType.Object && _arrivedJsonValue.ContainsKey("error"))
                    {
                        string error = ProgramManager.ParseJsonValue(_arrivedJsonValue["error"]);
                        Console.WriteLine(error);
                        ProgramManager.MainHandler.ShowErrorMessage(ProgramManager.MainHandler.GetStringByKeyName("failed_to_create_profile"), error);
                    }
                }
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("create_device_profileCompleted", ex, true);
            }
            finally
            {
                ProgramManager.MainHandler.HideLoadingBar(true);
            }
        }
        /// <summary>
        /// Checks three things before any request is sent, and returns after logging if one fails:
        /// the profile name is in DeviceProfilesMap, the profile is exactly a DeviceCustomProfile,
        /// and the device is in DevicesMap.
        /// </summary>
        public void SaveDeviceProfile(string dp, DeviceCustomSetting ds)
        {
            DeviceProfile profile;
            DeviceCustomProfile dcp;
            if (!ProgramManager.DeviceHandler.DeviceProfilesMap.TryGetValue(dp, out profile)) {
                Console.WriteLine("Couldn't find saved profile!");
                return;
            }
            if (profile.GetType() != typeof(DeviceCustomProfile)) {
                Console.WriteLine("Saved profile is not custom! Should not happen!!");
                return;
            }
            // The DevicesMap key is DeviceType + "_" + DeviceId; for example, type "desk" with id
            // "7" gives "desk_7".
            if (!ProgramManager.DeviceHandler.DevicesMap.ContainsKey(ds.DeviceType + "_" + ds.DeviceId)) {
                Console.WriteLine("Couldn't find saved device!");
                return;
            }
            dcp = (DeviceCustomProfile)profile;
            ProgramManager.MainHandler.HideLoadingBar();
            // The single setting is wrapped in brackets so the server receives a JSON array with
            // one element.
            ProgramManager.WebService.Beginsave_device_profile(
                    ProgramManager.Extension,
                    dcp.GetAsJsonString(),
                    "[" + ds.GetAsJsonString() + "]",
                    new AsyncCallback(save_device_profileCompleted),
                    null
            );
        }
        /// <summary>
        /// Shared by both SaveDeviceProfile overloads. It reports only an "error" reply, under
        /// failed_to_save_profile.
        /// </summary>
        public void save_device_profileCompleted(IAsyncResult ar)
        {
            try
            {
                Console.WriteLine("save_device_profileCompleted");
                string response = ProgramManager.WebService.Endsave_device_profile(ar);
                if (response != null)
                {
                    Console.WriteLine(response);
                    JsonValue _arrivedJsonValue = JsonValue.Parse(response);
                    if (_arrivedJsonValue.JsonType == JsonType.Object && _arrivedJsonValue.ContainsKey("error"))
                    {
                        string error = ProgramManager.ParseJsonValue(_arrivedJsonValue["error"]);
                        Console.WriteLine(error);
                        ProgramManager.MainHandler.ShowErrorMessage(ProgramManager.MainHandler.GetStringByKeyName("failed_to_save_profile"), error);
                    }
                }
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("save_device_profileCompletedprofileCompleted", ex, true);
            }
            finally
            {
                ProgramManager.MainHandler.HideLoadingBar(true);
            }
        }
        /// <summary>
        /// Builds the profile JSON by string concatenation; for example, id "5" and name "Home"
        /// give {"id":"5","name":"Home"}. An empty settings string is sent in place of a settings
        /// array.
        /// </summary>
        public void SaveDeviceProfile(string id, string name)
        {
            ProgramManager.MainHandler.HideLoadingBar();
            ProgramManager.WebService.Beginsave_device_profile(
                    ProgramManager.Extension,
                    "{\"id\":\"" + id + "\",\"name\":\"" + name + "\"}",
                    "",
                    new AsyncCallback(save_device_profileCompleted),
                    null
            );
        }
        /// <summary>
        /// Reports only an "error" reply, under failed_to_delete_profile, and changes no local
        /// maps.
        /// </summary>
        public void delete_device_profileCompleted(IAsyncResult ar)
        {
            try
            {
                Console.WriteLine("delete_device_profileCompleted");
                string response = ProgramManager.WebService.Enddelete_device_profile(ar);
                if (response != null)
                {
                    Console.WriteLine(response);
                    JsonValue _arrivedJsonValue = JsonValue.Parse(response);
                    if (_arrivedJsonValue.JsonType == JsonType.Object && _arrivedJsonValue.ContainsKey("error"))
                    {
                        string error = ProgramManager.ParseJsonValue(_arrivedJsonValue["error"]);
                        Console.WriteLine(error);
                        ProgramManager.MainHandler.ShowErrorMessage(ProgramManager.MainHandler.GetStringByKeyName("failed_to_delete_profile"), error);
                    }
                }
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("delete_device_profileCompleted", ex, true);
            }
            finally
            {
                ProgramManager.MainHandler.HideLoadingBar(true);
            }
        }
        /// <summary>
        /// Sends only the profile id with the extension. Local device and profile maps are not
        /// touched here.
        /// </summary>
        public void DeleteDeviceProfile(string id)
        {
            ProgramManager.MainHandler.HideLoadingBar();
            ProgramManager.WebService.Begindelete_device_profile(
                        ProgramManager.Extension,
                        id,
                        new AsyncCallback(delete_device_profileCompleted),
                        null
            );
        }

        /// <summary>
        /// Sets DeviceHandler.ActiveProfile only if the id is a key of DeviceProfilesMap. An
        /// unknown id is logged and leaves the active profile as it was.
        /// </summary>
        public void ActivateDeviceProfile(string dp_id)
        {
            if (ProgramManager.DeviceHandler.DeviceProfilesMap.ContainsKey(dp_id))
            {
                ProgramManager.DeviceHandler.ActiveProfile = dp_id;
            }
            else
            {
                Console.WriteLine("Couldn't find activated profile. Wierd!!");
            }
        }
    }
}
