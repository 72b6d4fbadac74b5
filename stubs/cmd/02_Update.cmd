#!/bin/sh
# Stand-in for the firmware update package's 02_Update.cmd, which these machines lack. It adds its
# name to the file that STUB_SCRIPT_LOG names, and exits with STUB_UPDATE_EXIT (0 when not set).
[ -n "$STUB_SCRIPT_LOG" ] && echo "02_Update.cmd" >> "$STUB_SCRIPT_LOG"
exit "${STUB_UPDATE_EXIT:-0}"
