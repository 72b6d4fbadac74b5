#!/bin/sh
# Stand-in for the firmware update package's 00_Conf.cmd, which these machines lack. It adds its
# name to the file that STUB_SCRIPT_LOG names, and exits with STUB_CONF_EXIT (0 when not set).
[ -n "$STUB_SCRIPT_LOG" ] && echo "00_Conf.cmd" >> "$STUB_SCRIPT_LOG"
exit "${STUB_CONF_EXIT:-0}"
