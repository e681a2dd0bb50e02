<?php
// Stand-in for the installation's health alarm daemon script, which the health alarm service keeps
// running: it runs until it is killed or, when the environment variable ALARM_SCRIPT_END is set,
// writes that value to its error output and exits with code 1.
while (getenv('ALARM_SCRIPT_END') === false) {
    sleep(1);
}
fwrite(STDERR, getenv('ALARM_SCRIPT_END') . "\n");
exit(1);
