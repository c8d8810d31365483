#!/usr/bin/env bash
# Starts the built service under mono-service, as a user would, with a task of its own, and checks
# that the service keeps the task running and stops it when the service stops.
set -u
exe=$(cd "$(dirname "$0")/.." && pwd)/bin/Debug/net48/HostService.exe
export TASKS_DIR=$(mktemp -d)
task=$TASKS_DIR/SelvoTorHostInteractive
passed=0
failed=0

# Polls the command for up to 20 s, two ticks of the service.
check()
{
    local name=$1
    shift
    for _ in $(seq 40); do
        if "$@"; then
            echo "passed: $name"
            passed=$((passed + 1))
            return
        fi
        sleep 0.5
    done
    echo "FAILED: $name"
    failed=$((failed + 1))
}

runs() { [ "$(wc -l 2>/dev/null < "$TASKS_DIR/runs")" = "$1" ]; }
# A killed process stays a zombie until reaped, and a zombie no longer runs.
gone() { ! ps -o stat= -p "$1" | grep -qv Z; }
alive() { ! gone "$1"; }

mono-service -l:"$TASKS_DIR/lock" -d:"$TASKS_DIR" "$exe"
check "service started" test -s "$TASKS_DIR/lock"
service=$(cat "$TASKS_DIR/lock")
trap 'kill "$service" 2>/dev/null; rm -rf "$TASKS_DIR"' EXIT

# The first tick comes at once, and finds no task.
sleep 3
check "service outlives a tick without the task" alive "$service"

printf 'echo run >> "%s/runs"\nexec sleep 600\n' "$TASKS_DIR" > "$task"
check "task runs within a tick" runs 1
agent=$(cat "$task.pid")

kill "$agent"
check "task ended is run again within a tick" runs 2
agent=$(cat "$task.pid")

kill -TERM "$service"
check "service stops" gone "$service"
check "stopping the service stops the task" gone "$agent"

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
