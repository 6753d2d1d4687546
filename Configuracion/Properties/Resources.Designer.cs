// The strongly typed access to Resources.resx.
namespace Configuracion.Properties
{
	internal static class Resources
	{
		private static System.Resources.ResourceManager resourceMan;
		private static System.Globalization.CultureInfo resourceCulture;

		internal static System.Resources.ResourceManager ResourceManager
		{
			get
			{
				if (resourceMan == null)
					resourceMan = new System.Resources.ResourceManager("Configuracion.Properties.Resources", typeof(Resources).Assembly);
				return resourceMan;
			}
		}

		internal static System.Globalization.CultureInfo Culture { get { return resourceCulture; } set { resourceCulture = value; } }

		internal static string Global_error { get { return ResourceManager.GetString("Global_error", resourceCulture); } }
		internal static string Sciprt_efento_pressure_float { get { return ResourceManager.GetString("Sciprt_efento_pressure_float", resourceCulture); } }
		internal static string Script_array_index_bigger_than_columns { get { return ResourceManager.GetString("Script_array_index_bigger_than_columns", resourceCulture); } }
		internal static string Script_array_index_bigger_than_length { get { return ResourceManager.GetString("Script_array_index_bigger_than_length", resourceCulture); } }
		internal static string Script_array_index_bigger_than_rows { get { return ResourceManager.GetString("Script_array_index_bigger_than_rows", resourceCulture); } }
		internal static string Script_array_index_too_big { get { return ResourceManager.GetString("Script_array_index_too_big", resourceCulture); } }
		internal static string Script_array_size_one { get { return ResourceManager.GetString("Script_array_size_one", resourceCulture); } }
		internal static string Script_assignment_after_declarations { get { return ResourceManager.GetString("Script_assignment_after_declarations", resourceCulture); } }
		internal static string Script_ble_must_be_mac { get { return ResourceManager.GetString("Script_ble_must_be_mac", resourceCulture); } }
		internal static string Script_calendar_variable_cant_be_array { get { return ResourceManager.GetString("Script_calendar_variable_cant_be_array", resourceCulture); } }
		internal static string Script_calendar_variable_must_init { get { return ResourceManager.GetString("Script_calendar_variable_must_init", resourceCulture); } }
		internal static string Script_calendar_variable_too_long { get { return ResourceManager.GetString("Script_calendar_variable_too_long", resourceCulture); } }
		internal static string Script_cant_access_constant_bit { get { return ResourceManager.GetString("Script_cant_access_constant_bit", resourceCulture); } }
		internal static string Script_cant_modify_constant { get { return ResourceManager.GetString("Script_cant_modify_constant", resourceCulture); } }
		internal static string Script_compile_success { get { return ResourceManager.GetString("Script_compile_success", resourceCulture); } }
		internal static string Script_const_not_declared { get { return ResourceManager.GetString("Script_const_not_declared", resourceCulture); } }
		internal static string Script_constant_not_array { get { return ResourceManager.GetString("Script_constant_not_array", resourceCulture); } }
		internal static string Script_constant_with_same_name { get { return ResourceManager.GetString("Script_constant_with_same_name", resourceCulture); } }
		internal static string Script_efento_aiq_uint { get { return ResourceManager.GetString("Script_efento_aiq_uint", resourceCulture); } }
		internal static string Script_efento_humidity_uint { get { return ResourceManager.GetString("Script_efento_humidity_uint", resourceCulture); } }
		internal static string Script_efento_onoff_uint { get { return ResourceManager.GetString("Script_efento_onoff_uint", resourceCulture); } }
		internal static string Script_efento_temperature_float { get { return ResourceManager.GetString("Script_efento_temperature_float", resourceCulture); } }
		internal static string Script_error_compiling { get { return ResourceManager.GetString("Script_error_compiling", resourceCulture); } }
		internal static string Script_function_too_many_calls { get { return ResourceManager.GetString("Script_function_too_many_calls", resourceCulture); } }
		internal static string Script_function_with_same_name { get { return ResourceManager.GetString("Script_function_with_same_name", resourceCulture); } }
		internal static string Script_insufficient_program_memory { get { return ResourceManager.GetString("Script_insufficient_program_memory", resourceCulture); } }
		internal static string Script_insufficient_variable_memory { get { return ResourceManager.GetString("Script_insufficient_variable_memory", resourceCulture); } }
		internal static string Script_internal_error { get { return ResourceManager.GetString("Script_internal_error", resourceCulture); } }
		internal static string Script_invalid_function { get { return ResourceManager.GetString("Script_invalid_function", resourceCulture); } }
		internal static string Script_invalid_number { get { return ResourceManager.GetString("Script_invalid_number", resourceCulture); } }
		internal static string Script_ip_must_be_ip { get { return ResourceManager.GetString("Script_ip_must_be_ip", resourceCulture); } }
		internal static string Script_max_tasks_reached { get { return ResourceManager.GetString("Script_max_tasks_reached", resourceCulture); } }
		internal static string Script_query_frequency_not_cero { get { return ResourceManager.GetString("Script_query_frequency_not_cero", resourceCulture); } }
		internal static string Script_read_only { get { return ResourceManager.GetString("Script_read_only", resourceCulture); } }
		internal static string Script_run { get { return ResourceManager.GetString("Script_run", resourceCulture); } }
		internal static string Script_running { get { return ResourceManager.GetString("Script_running", resourceCulture); } }
		internal static string Script_sdi12_address_must_be_alphanumeric { get { return ResourceManager.GetString("Script_sdi12_address_must_be_alphanumeric", resourceCulture); } }
		internal static string Script_see_map { get { return ResourceManager.GetString("Script_see_map", resourceCulture); } }
		internal static string Script_static_variable_too_long { get { return ResourceManager.GetString("Script_static_variable_too_long", resourceCulture); } }
		internal static string Script_stop { get { return ResourceManager.GetString("Script_stop", resourceCulture); } }
		internal static string Script_stopped { get { return ResourceManager.GetString("Script_stopped", resourceCulture); } }
		internal static string Script_telemetry_variable_too_long { get { return ResourceManager.GetString("Script_telemetry_variable_too_long", resourceCulture); } }
		internal static string Script_text_too_long { get { return ResourceManager.GetString("Script_text_too_long", resourceCulture); } }
		internal static string Script_too_many_queries { get { return ResourceManager.GetString("Script_too_many_queries", resourceCulture); } }
		internal static string Script_too_many_slaves { get { return ResourceManager.GetString("Script_too_many_slaves", resourceCulture); } }
		internal static string Script_too_many_telemetry_variables { get { return ResourceManager.GetString("Script_too_many_telemetry_variables", resourceCulture); } }
		internal static string Script_type_missmatch { get { return ResourceManager.GetString("Script_type_missmatch", resourceCulture); } }
		internal static string Script_variable_is_2Darray { get { return ResourceManager.GetString("Script_variable_is_2Darray", resourceCulture); } }
		internal static string Script_variable_is_array { get { return ResourceManager.GetString("Script_variable_is_array", resourceCulture); } }
		internal static string Script_variable_not_2Darray { get { return ResourceManager.GetString("Script_variable_not_2Darray", resourceCulture); } }
		internal static string Script_variable_not_array { get { return ResourceManager.GetString("Script_variable_not_array", resourceCulture); } }
		internal static string Script_variable_not_exist { get { return ResourceManager.GetString("Script_variable_not_exist", resourceCulture); } }
		internal static string Script_variable_with_same_name { get { return ResourceManager.GetString("Script_variable_with_same_name", resourceCulture); } }
		internal static string Script_wrong_array_index { get { return ResourceManager.GetString("Script_wrong_array_index", resourceCulture); } }
		internal static string Script_wrong_array_size { get { return ResourceManager.GetString("Script_wrong_array_size", resourceCulture); } }
		internal static string Script_wrong_bit { get { return ResourceManager.GetString("Script_wrong_bit", resourceCulture); } }
		internal static string Script_wrong_bit_index { get { return ResourceManager.GetString("Script_wrong_bit_index", resourceCulture); } }
		internal static string Script_wrong_efento_query { get { return ResourceManager.GetString("Script_wrong_efento_query", resourceCulture); } }
		internal static string Script_wrong_encoding { get { return ResourceManager.GetString("Script_wrong_encoding", resourceCulture); } }
		internal static string Script_wrong_function { get { return ResourceManager.GetString("Script_wrong_function", resourceCulture); } }
		internal static string Script_wrong_interface { get { return ResourceManager.GetString("Script_wrong_interface", resourceCulture); } }
		internal static string Script_wrong_log_parameter { get { return ResourceManager.GetString("Script_wrong_log_parameter", resourceCulture); } }
		internal static string Script_wrong_query_definition { get { return ResourceManager.GetString("Script_wrong_query_definition", resourceCulture); } }
		internal static string Script_wrong_query_for_modbus_slave { get { return ResourceManager.GetString("Script_wrong_query_for_modbus_slave", resourceCulture); } }
		internal static string Script_wrong_query_rwrw { get { return ResourceManager.GetString("Script_wrong_query_rwrw", resourceCulture); } }
		internal static string Script_wrong_slave_definition { get { return ResourceManager.GetString("Script_wrong_slave_definition", resourceCulture); } }
		internal static string Script_wrong_task_in_task { get { return ResourceManager.GetString("Script_wrong_task_in_task", resourceCulture); } }
		internal static string Script_wrong_type_gavin_query { get { return ResourceManager.GetString("Script_wrong_type_gavin_query", resourceCulture); } }
		internal static string Script_wrong_type_sdi12_query { get { return ResourceManager.GetString("Script_wrong_type_sdi12_query", resourceCulture); } }
		internal static System.Drawing.Bitmap function { get { return (System.Drawing.Bitmap)ResourceManager.GetObject("function", resourceCulture); } }
		internal static System.Drawing.Bitmap genvar { get { return (System.Drawing.Bitmap)ResourceManager.GetObject("genvar", resourceCulture); } }
		internal static System.Drawing.Bitmap sysvar { get { return (System.Drawing.Bitmap)ResourceManager.GetObject("sysvar", resourceCulture); } }
		internal static System.Drawing.Bitmap vartype { get { return (System.Drawing.Bitmap)ResourceManager.GetObject("vartype", resourceCulture); } }
	}
}
