/*
 * The start: does the mod loader's part and no more. It creates the plugin, whose base class
 * opens BepInEx/config/<guid>.cfg under the working folder and a log source, and calls Load.
 */
using DoW4.NoBloodNoGore;

new Plugin().Load();
